/*
 * Sorts an attachment into document, text or a fixed format key by extension first and MIME type
 * second, rejects oversized PDFs, collects body text from a docx document.xml, and gets HWP text
 * by running hwp5txt found on PATH. For HWP, the bytes are written to a temp file and the tool
 * runs through RunProcessCoreAsync. That method drains stdout and stderr together while a detached
 * watchdog kills the process tree after a timeout. Any failure or empty output on that path ends
 * as a ToolMissing result. Apart from the static lookup sets, all state lives inside each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// 첨부 원문 추출기 — 포맷 판정, PDF 크기 가드, docx 본문 파싱,
/// hwp5txt 외부 프로세스를 통한 HWP 텍스트 추출을 맡는다.
/// 외부 프로세스의 stdout/stderr 는 동시에 읽어 파이프 교착을 피한다.
/// </summary>
public static class AttachmentTextExtractor
{
    /// <summary>PDF 바이트 상한 (50MB).</summary>
    public const int MaxPdfBytes = 50_000_000;

    /// <summary>
    /// These sets use the default case-sensitive string comparison, so an extension passed as "PDF"
    /// or ".pdf" does not match and the decision falls to the MIME type.
    /// </summary>
    public static readonly HashSet<string> DocumentExtensions = new() { "pdf", "docx", "doc", "hwp" };
    public static readonly HashSet<string> DocumentMimeTypes = new()
    {
        "application/pdf", "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "application/msword", "application/x-hwp",
    };
    public static readonly HashSet<string> TextExtensions = new()
    {
        "txt", "csv", "json", "xml", "html", "htm", "md", "log", "yaml", "yml", "tsv", "rtf",
    };

    // ===================================================================
    // 판정 / 경로 골격
    // ===================================================================

    /// <summary>
    /// 문서(추출 대상) 포맷인지 — 확장자가 우선, mime 보조.
    /// </summary>
    public static bool IsDocumentFormat(string ext, string mime)
    {
        // The extension wins over the MIME type: ext "doc" with mime "text/plain" still counts as
        // a document.
        if (DocumentExtensions.Contains(ext))
        {
            return true;
        }
        // A null MIME type is looked up as an empty string, which matches nothing, so the result
        // is false.
        return DocumentMimeTypes.Contains(mime ?? "");
    }

    /// <summary>텍스트 계열인지.</summary>
    public static bool IsTextFormat(string ext, string mime)
    {
        if (TextExtensions.Contains(ext))
        {
            return true;
        }
        // The "text/" prefix check is case-sensitive, and a null MIME type gives false through the
        // == true comparison.
        return mime?.StartsWith("text/") == true
            || mime == "application/json"
            || mime == "application/xml";
    }

    /// <summary>
    /// 추출기가 받는 포맷 식별자 결정 — 확장자 우선, mime 보조. 모르면 null.
    /// </summary>
    public static string? ResolveFormat(string ext, string mime)
    {
        // These cases mirror DocumentExtensions; a null or unknown extension falls through to the
        // MIME checks below.
        switch (ext)
        {
            case "pdf": return "pdf";
            case "docx": return "docx";
            case "doc": return "doc";
            case "hwp": return "hwp";
        }
        if (mime == "application/pdf")
        {
            return "pdf";
        }
        if (mime == "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
        {
            return "docx";
        }
        if (mime == "application/msword")
        {
            return "doc";
        }
        if (mime == "application/x-hwp")
        {
            return "hwp";
        }
        // Neither input matched, for example ext "zip" with mime "application/zip".
        return null;
    }

    /// <summary>PDF 50MB 가드 — 넘으면 실패 결과를, 아니면 null 을 돌려준다.</summary>
    public static McpExtractResult? CheckPdfSize(int byteCount)
    {
        // The limit is inclusive, so exactly 50,000,000 bytes fails. The message rounds down by
        // integer division: 50,999,999 bytes reports "50MB".
        if (byteCount >= MaxPdfBytes)
        {
            return McpExtractResult.Failed($"PDF file is too large ({byteCount / 1_000_000}MB)");
        }
        return null;
    }

    /// <summary>
    /// docx 의 document.xml 본문에서 w:t 텍스트 + 단락 끊김만 모은다.
    /// 읽기/파싱 실패 시에는 모은 데까지 돌려준다.
    /// </summary>
    public static string ParseDocxDocumentXml(byte[] xmlData)
    {
        // sb holds the whole result, and chunkSb buffers the text of one w:t run until that run
        // closes.
        var sb = new StringBuilder();
        var chunkSb = new StringBuilder();
        var inTextElement = false;

        // DTDs are ignored and comments and processing instructions are skipped. With
        // CheckCharacters off, characters that are invalid in XML do not stop the read.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CheckCharacters = false,
        };

        try
        {
            using var ms = new MemoryStream(xmlData);
            using var reader = XmlReader.Create(ms, settings);
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // reader.Name is the prefixed qualified name, so matching is on the
                        // literal strings "w:t" and "w:p", not on the namespace.
                        var localName = reader.Name;
                        var isEmpty = reader.IsEmptyElement;
                        if (localName == "w:t")
                        {
                            inTextElement = true;
                            chunkSb.Clear();
                        }
                        // A self-closing element produces no EndElement node, so it is finished
                        // here; a bare <w:p/> still adds a newline.
                        if (isEmpty)
                        {
                            if (localName == "w:t")
                            {
                                inTextElement = false;
                                sb.Append(chunkSb);
                            }
                            if (localName == "w:p")
                            {
                                sb.Append('\n');
                            }
                        }
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    // Whitespace nodes are kept only inside a w:t run, so spaces inside text
                    // survive while indentation between elements is dropped.
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        if (inTextElement)
                        {
                            chunkSb.Append(reader.Value);
                        }
                        break;
                    case XmlNodeType.EndElement:
                        var closeName = reader.Name;
                        if (closeName == "w:t")
                        {
                            inTextElement = false;
                            // Run text is committed only when the run closes, so an error in the
                            // middle of a run discards that partial chunk.
                            sb.Append(chunkSb);
                        }
                        if (closeName == "w:p")
                        {
                            // Each paragraph end adds one newline: paragraphs "A" and "B" build
                            // "A\nB\n", which the final Trim turns into "A\nB".
                            sb.Append('\n');
                        }
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // XML 파싱 실패 시 모은 데까지 돌려준다.
            Log.Debug("[Attach/Docx] document.xml 파싱 중단 — 모은 데까지 "
                + "reason=xml_error collected={Len}", sb.Length);
        }
        catch (IOException)
        {
            Log.Debug(
                "[Attach/Docx] document.xml 읽기 중단 — 모은 데까지 "
                + "reason=io_error collected={Len}", sb.Length);
        }

        // The trim also applies to the partial text returned after a caught parse or read error.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// HWP 텍스트 추출 — hwp5txt 가 있으면 돌리고, 텍스트를 못 얻으면 `도구 없음` 결과로 넘어간다.
    /// </summary>
    public static Task<McpExtractResult> ExtractHwpAsync(
        byte[] data, CancellationToken ct = default) =>
        ExtractHwpAsync(data, FindOnPath("hwp5txt"), ct);

    /// <summary>
    /// This overload takes the tool path as a parameter, so the PATH lookup can be skipped or
    /// replaced.
    /// </summary>
    internal static async Task<McpExtractResult> ExtractHwpAsync(
        byte[] data, string? hwp5txtPath, CancellationToken ct)
    {
        var viaHwp5Txt = await ExtractViaHwp5txtAsync(data, hwp5txtPath, ct).ConfigureAwait(false);
        // A missing tool, a non-zero exit, empty output and an exception all arrive here as null,
        // so the caller sees the same ToolMissing result for each.
        return viaHwp5Txt is null
            ? McpExtractResult.ToolMissing("hwp5txt")
            : McpExtractResult.Success(viaHwp5Txt);
    }

    /// <summary>
    /// hwp5txt 로 시도, 안 되면 null. 임시 파일로 내려 쓴 뒤
    /// `hwp5txt <임시파일>` 을 돌려 stdout 을 받고, 끝나면 임시 파일을 지운다.
    /// </summary>
    public static Task<string?> ExtractViaHwp5txtAsync(
        byte[] data, CancellationToken ct = default) =>
        ExtractViaHwp5txtAsync(data, FindOnPath("hwp5txt"), ct);

    private static async Task<string?> ExtractViaHwp5txtAsync(
        byte[] data, string? hwp5txtPath, CancellationToken ct)
    {
        // A null or empty path means FindOnPath found nothing; no temp file is written in that
        // case.
        if (string.IsNullOrEmpty(hwp5txtPath))
        {
            Log.Information("[Attach/Hwp] hwp5txt 없음 — 도구 없음으로 "
                + "reason=not_on_path bytes={Bytes}", data.Length);
            return null;
        }
        string? tempFile = null;
        try
        {
            var tempDir = Path.Combine(Lanrera.Windows.ViewModels.AppDataFolder.TempRoot, "Extract");
            Directory.CreateDirectory(tempDir);
            // A GUID in "N" format gives a 32-hex-digit name that will not collide with other
            // extractions running in the same folder, and the .hwp extension is kept.
            tempFile = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".hwp");
            // Cancellation during the write throws, and the catch below turns it into null, so it
            // reaches the caller as ToolMissing rather than as an exception.
            await File.WriteAllBytesAsync(tempFile, data, ct).ConfigureAwait(false);

            // The temp path goes to the tool as a single argument, and the default 30-second
            // timeout applies.
            var (exitCode, stdout) = await RunProcessWithOutputAsync(
                hwp5txtPath, [tempFile], ct: ct).ConfigureAwait(false);
            if (exitCode != 0)
            {
                Log.Information(
                    "[Attach/Hwp] hwp5txt 실패 — 도구 없음으로 reason=exit status={Status} bytes={Bytes}",
                    exitCode, data.Length);
                return null;
            }
            // The stdout bytes come from a UTF-8 string, so decoding them as UTF-8 recovers that
            // text.
            var text = Encoding.UTF8.GetString(stdout).Trim();
            if (text.Length == 0)
            {
                Log.Information(
                    "[Attach/Hwp] hwp5txt 글자 없음 — 도구 없음으로 reason=empty_output bytes={Bytes}", data.Length);
            }
            return text.Length > 0 ? text : null;
        }
        catch (Exception ex)
        {
            // hwp5txt 처리 실패는 도구 없음으로 내린다.
            Log.Information(
                "[Attach/Hwp] hwp5txt 처리 실패 — 도구 없음으로 reason=exception code={Code}", ex.GetType().Name);
            return null;
        }
        finally
        {
            // This finally block runs on every return above, and a failed delete is only logged.
            try { if (tempFile is not null && File.Exists(tempFile)) File.Delete(tempFile); }
            catch (Exception e)
            {
                // 임시 사본 정리 실패는 결과를 바꾸지 않는다.
                Log.Debug("[Attach/Hwp] 임시 사본 정리 실패 — 다음 계정 정리가 지운다 code={Code}", e.GetType().Name);
            }
        }
    }

    /// <summary>PATH(+ PATHEXT) 훑기 — PATHEXT 확장자를 먼저, 마지막에 확장자 없이 찾는다.</summary>
    internal static string? FindOnPath(string tool, string? pathVar = null, string? pathExt = null)
    {
        // The pathVar and pathExt parameters override the environment, so the lookup can run
        // against given values.
        var pathEnv = pathVar ?? System.Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathEnv))
        {
            return null;
        }
        var extensions = new System.Collections.Generic.List<string>();
        var pathextEnv = pathExt ?? System.Environment.GetEnvironmentVariable("PATHEXT");
        if (!string.IsNullOrEmpty(pathextEnv))
        {
            extensions.AddRange(pathextEnv.Split(
                ';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries));
        }
        // The empty extension goes last. With PATHEXT ".COM;.EXE" and directory C:\bin, the lookup
        // tries C:\bin\hwp5txt.COM, then hwp5txt.EXE, then hwp5txt. Directory order beats
        // extension order, so the first directory with any match wins.
        extensions.Add(string.Empty);

        foreach (var dir in pathEnv.Split(
            Path.PathSeparator,
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            // Quotes around a PATH entry are removed, so a quoted entry such as "C:\Program
            // Files\x" becomes a usable directory.
            var normalized = dir.Trim('"');
            if (normalized.Length == 0)
            {
                continue;
            }
            foreach (var ext in extensions)
            {
                // PATH 칸이 나쁜 문자를 품으면 Combine 이 ArgumentException —
                // 그 칸을 건너뛰고 남은 칸은 살린다.
                try
                {
                    var candidate = Path.Combine(normalized, tool + ext);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (System.ArgumentException)
                {
                    Log.Debug("[Attach/Path] PATH 칸을 건너뜀 reason=bad_path_chars len={Len}", normalized.Length);
                    // The break leaves only the extension loop for this directory; the outer loop
                    // goes on to the next PATH entry.
                    break;
                }
            }
        }
        return null;
    }

    /// <summary>외부 프로세스를 돌리고 종료 코드를 돌려준다 (출력은 버린다).</summary>
    public static async Task<int> RunProcessAsync(
        string executablePath,
        System.Collections.Generic.IReadOnlyList<string> arguments,
        double timeoutSeconds = 30,
        CancellationToken ct = default)
    {
        // The stdout bytes are discarded, and -1 means the process could not be started or
        // awaited.
        var (exit, _) = await RunProcessCoreAsync(
            executablePath, arguments, timeoutSeconds, ct).ConfigureAwait(false);
        return exit;
    }

    /// <summary>종료 코드와 stdout 바이트까지 받는 자리 — hwp5txt 호출이 쓴다.</summary>
    public static Task<(int ExitCode, byte[] StandardOutput)> RunProcessWithOutputAsync(
        string executablePath,
        System.Collections.Generic.IReadOnlyList<string> arguments,
        double timeoutSeconds = 30,
        CancellationToken ct = default) =>
        RunProcessCoreAsync(executablePath, arguments, timeoutSeconds, ct);

    private static async Task<(int ExitCode, byte[] StandardOutput)> RunProcessCoreAsync(
        string executablePath,
        System.Collections.Generic.IReadOnlyList<string> arguments,
        double timeoutSeconds,
        CancellationToken ct)
    {
        Process? process = null;
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // ArgumentList 로 넘겨 따옴표/공백이 섞인 경로도 그대로 전달한다.
            foreach (var a in arguments)
            {
                startInfo.ArgumentList.Add(a);
            }

            process = Process.Start(startInfo);
            if (process == null)
            {
                // Process.Start returns null when no new process was started. Start failures share
                // the -1 code with a real exit code of -1.
                return (-1, System.Array.Empty<byte>());
            }

            // 제한 시간이 지나도 끝나지 않으면 프로세스 트리를 끝낸다.
            ArmProcessWatchdog(process, System.TimeSpan.FromSeconds(System.Math.Max(1, timeoutSeconds)));

            // stdout/stderr 를 동시에 읽어 파이프 교착을 피한다.
            var readStdout = process!.StandardOutput.ReadToEndAsync();
            // Both reads start before the wait. If either pipe were left undrained, the child
            // could block on a full buffer and never exit.
            var readStderr = process.StandardError.ReadToEndAsync();
            // Cancelling ct makes this wait throw; the catch turns that into (-1, empty bytes),
            // and the watchdog stays armed.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            // The stream is decoded as UTF-8 through StandardOutputEncoding and then re-encoded to
            // UTF-8 bytes for the caller.
            var stdout = await readStdout.ConfigureAwait(false);
            await readStderr.ConfigureAwait(false);
            return (process.ExitCode, Encoding.UTF8.GetBytes(stdout));
        }
        catch (System.Exception ex)
        {
            // 실행 실패 — 종료 코드 -1 로 돌려준다.
            Log.Debug(
                "[Attach/Proc] 외부 실행 실패 — 끝 코드 -1 로 code={Code}",
                ex.GetType().Name);
            return (-1, System.Array.Empty<byte>());
        }
        finally
        {
            try
            {
                // Disposing the Process releases its handle and pipes even when the process was
                // killed or the wait threw.
                process?.Dispose();
            }
            catch (System.Exception e)
            {
                // 정리 실패는 결과를 안 바꾼다.
                Log.Debug("[Attach/Proc] 프로세스 정리 실패 — 그대로 code={Code}", e.GetType().Name);
            }
        }
    }

    private static void ArmProcessWatchdog(Process process, System.TimeSpan timeout)
    {
        // The task is not awaited and holds its own reference to the process, so it can outlive
        // this call.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // The delay cannot be cancelled and runs for the full timeout even when the
                // process exits early. RunProcessCoreAsync enforces at least 1 second, so a
                // timeout of 0.2 becomes 1.
                await System.Threading.Tasks.Task.Delay(timeout).ConfigureAwait(false);
                // By this time the Process may already have been disposed by RunProcessCoreAsync;
                // the exception that follows is caught below.
                if (process.HasExited)
                {
                    return;
                }
                // entireProcessTree also ends any child processes the tool started, not just the
                // top process.
                process.Kill(entireProcessTree: true);
            }
            catch (System.Exception ex)
            {
                // 이미 끝났거나 정리된 프로세스 — 종료를 생략한다.
                Log.Debug("[Attach/Proc] 워치독 종료 생략 — 이미 끝남 code={Code}", ex.GetType().Name);
            }
        });
    }
}
