/*
 * Turns raw CSV file bytes into text and into a header-plus-rows table, and turns text back into
 * bytes in the encoding the file arrived in. Decoding tries UTF-16 when its byte-order mark is
 * present, then strict UTF-8, then the two Korean code pages. DecodeWithEncoding records which
 * encoding succeeded in a CsvTextEncoding, and EncodeLike later uses that record. Parse and
 * Serialize form a pair: Serialize puts an apostrophe before formula-like cells and quotes fields
 * with special characters, and Parse undoes both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public static class CSVTableTool
    {
        /// <summary>
        /// Throwing on invalid bytes lets TryDecode return null for non-UTF-8 input, so the decode
        /// methods move on to the Korean code pages.
        /// </summary>
        private static readonly Encoding Utf8Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>
        /// Created with a byte-order mark so that GetPreamble yields the two-byte mark, which
        /// EncodeLike writes back when the source had one.
        /// </summary>
        private static readonly Encoding Utf16Le = new UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true);

        /// <summary>
        /// Big-endian counterpart of Utf16Le, with the same strictness and preamble rule.
        /// </summary>
        private static readonly Encoding Utf16Be = new UnicodeEncoding(bigEndian: true, byteOrderMark: true, throwOnInvalidBytes: true);

        /// <summary>
        /// Null when the lookup finds nothing or Strict cannot rebuild it; decoding then skips this
        /// candidate.
        /// </summary>
        private static readonly Encoding? Cp949 = Strict(Lanrera.Windows.Imap.MIMEBodyExtractor.TryGetEncoding("ks_c_5601-1987"));

        /// <summary>
        /// Tried only after CP949 fails, as the last fallback in both decode methods.
        /// </summary>
        private static readonly Encoding? EucKr = Strict(Lanrera.Windows.Imap.MIMEBodyExtractor.TryGetEncoding("euc-kr"));

        // UTF-8 바이트 순서 표식.
        private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

        // 쓰기 전용: BOM만 없이. 잘못된 바이트 → U+FFFD 치환.
        private static readonly Encoding Utf8Lenient = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);

        // 스프레드시트가 식의 시작으로 해석할 수 있는 선도 문자.
        private static readonly HashSet<char> FormulaLeadingChars = ['=', '+', '-', '@', '\t', '\r'];

        /// <summary>
        /// Returns null for null input or when no candidate decodes the bytes strictly. Otherwise
        /// it returns the text of the first encoding that succeeds, with a leading U+FEFF removed
        /// from UTF-16 and UTF-8 results. An empty array decodes as UTF-8 to an empty string.
        /// </summary>
        public static string? Decode(byte[] data)
        {
            if (data == null)
            {
                return null;
            }

            // A UTF-16 mark is only a hint: if strict decoding under it throws, control falls
            // through to the UTF-8 attempt instead of returning.
            if (data.Length >= 2)
            {
                byte first = data[0];
                byte second = data[1];
                if (first == 0xFF && second == 0xFE)
                {
                    string? text = TryDecode(data, Utf16Le);
                    if (text != null)
                    {
                        return StripLeadingBom(text);
                    }
                }
                else if (first == 0xFE && second == 0xFF)
                {
                    string? text = TryDecode(data, Utf16Be);
                    if (text != null)
                    {
                        return StripLeadingBom(text);
                    }
                }
            }

            // Pure ASCII also decodes here, so ASCII input never reaches the code-page fallbacks.
            string? utf8Text = TryDecode(data, Utf8Strict);
            if (utf8Text != null)
            {
                return StripLeadingBom(utf8Text);
            }

            // CP949 is tried before EUC-KR, and its text is returned as is, with no mark
            // stripping.
            string? cp949Text = TryDecode(data, Cp949);
            if (cp949Text != null)
            {
                return cp949Text;
            }

            return TryDecode(data, EucKr);
        }

        /// <summary>
        /// Rebuilds the encoding from its code page with exception fallbacks, so invalid bytes
        /// throw instead of being replaced and TryDecode can reject them; any failure to rebuild
        /// yields null.
        /// </summary>
        private static Encoding? Strict(Encoding? encoding)
        {
            if (encoding == null)
            {
                return null;
            }

            try
            {
                return Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            }
            catch
            {
                return null;
            }
        }

        // 엄격(strict) 디코딩. 디코딩할 수 없으면 null.
        private static string? TryDecode(byte[] data, Encoding? encoding)
        {
            if (encoding == null)
            {
                return null;
            }

            // Any exception, including a decoder fallback exception from invalid bytes, becomes
            // null so the caller tries the next encoding.
            try
            {
                return encoding.GetString(data);
            }
            catch
            {
                return null;
            }
        }

        // 디코딩한 텍스트 앞에 남은 U+FEFF를 벗긴다.
        private static string StripLeadingBom(string s)
        {
            // GetString keeps a byte-order mark as U+FEFF at the start of the text; only that
            // single leading character is removed.
            if (s.Length <= 0 || s[0] != '\uFEFF')
            {
                return s;
            }

            return s.Substring(1);
        }

        // 디코딩한 텍스트와 원본 인코딩을 함께 돌려준다.
        public static (string Text, CsvTextEncoding Encoding)? DecodeWithEncoding(byte[] data)
        {
            // Uses the same candidate order as Decode but also returns a CsvTextEncoding
            // describing the encoding that succeeded, and returns null when nothing decodes.
            if (data == null)
            {
                return null;
            }

            if (data.Length >= 2)
            {
                if (data[0] == 0xFF && data[1] == 0xFE)
                {
                    string? text = TryDecode(data, Utf16Le);
                    if (text != null)
                    {
                        return (StripLeadingBom(text), new CsvTextEncoding(Utf16Le, HadBom: true));
                    }
                }
                else if (data[0] == 0xFE && data[1] == 0xFF)
                {
                    string? text = TryDecode(data, Utf16Be);
                    if (text != null)
                    {
                        return (StripLeadingBom(text), new CsvTextEncoding(Utf16Be, HadBom: true));
                    }
                }
            }

            string? utf8 = TryDecode(data, Utf8Strict);
            if (utf8 != null)
            {
                // BOM 유무는 바이트로 따로 확인한다.
                bool hadBom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
                // WasAscii is true only when there is no mark and every byte is below 128. An
                // empty array counts as ASCII because TrueForAll holds when there are no elements.
                bool wasAscii = !hadBom && Array.TrueForAll(data, (byte b) => b < 128);
                // Unlike Decode, this removes U+FEFF only when the mark bytes were actually
                // present.
                return (hadBom ? StripLeadingBom(utf8) : utf8, new CsvTextEncoding(Utf8Strict, hadBom, wasAscii));
            }

            if (Cp949 != null)
            {
                string? cp949 = TryDecode(data, Cp949);
                if (cp949 != null)
                {
                    // Code-page results never carry a mark, so HadBom is false and EncodeLike
                    // writes plain bytes for them.
                    return (cp949, new CsvTextEncoding(Cp949, HadBom: false));
                }
            }

            if (EucKr != null)
            {
                string? euckr = TryDecode(data, EucKr);
                if (euckr != null)
                {
                    return (euckr, new CsvTextEncoding(EucKr, HadBom: false));
                }
            }

            return null;
        }

        // 원본 파일에서 감지한 인코딩과 같은 방식으로 인코딩한다.
        public static byte[] EncodeLike(string text, CsvTextEncoding? like, out bool fellBackToUtf8)
        {
            fellBackToUtf8 = false;
            if (text == null)
            {
                text = string.Empty;
            }

            // Null or a UTF-8 source goes through the lenient encoder, so unpaired surrogates
            // become U+FFFD instead of throwing.
            if (like == null || like.Encoding.CodePage == 65001)
            {
                byte[] utf8 = Utf8Lenient.GetBytes(text);
                // A mark is written if the source had one, or if the source was pure ASCII and the
                // new text is not. In UTF-8 the byte count exceeds the char count only for
                // non-ASCII text: "a,b" gives 3 bytes for 3 chars and stays bare, while "가" gives
                // 3 bytes for 1 char and gains the mark.
                bool keepsDetectedSignature = like?.HadBom == true || (like?.WasAscii == true && utf8.Length != text.Length);
                return keepsDetectedSignature ? Concat(Utf8Bom, utf8) : utf8;
            }

            // Code-page encodings from Strict throw on characters they cannot represent, and
            // EncoderFallbackException derives from ArgumentException, so the catch below handles
            // it.
            try
            {
                byte[] bytes = like.Encoding.GetBytes(text);
                return like.HadBom ? Concat(like.Encoding.GetPreamble(), bytes) : bytes;
            }
            catch (ArgumentException)
            {
                // fellBackToUtf8 tells the caller that the output is no longer in the source
                // encoding; the UTF-8 text is written with the UTF-8 mark.
                fellBackToUtf8 = true;
                return Concat(Utf8Bom, Utf8Lenient.GetBytes(text));
            }
        }

        // 새 파일 전용.
        public static byte[] EncodeForSpreadsheet(string? text) => Concat(Utf8Bom, Utf8Lenient.GetBytes(text ?? string.Empty));

        /// <summary>
        /// With an empty head the body array itself is returned, not a copy.
        /// </summary>
        private static byte[] Concat(byte[] head, byte[] body)
        {
            if (head.Length == 0)
            {
                return body;
            }

            byte[] result = new byte[head.Length + body.Length];
            Buffer.BlockCopy(head, 0, result, 0, head.Length);
            Buffer.BlockCopy(body, 0, result, head.Length, body.Length);
            return result;
        }

        /// <summary>
        /// Null or empty text gives empty headers and rows. Otherwise the first record becomes the
        /// headers and the rest become rows, none of them padded, so a row may have more or fewer
        /// fields than the headers.
        /// </summary>
        public static (List<string> Headers, List<List<string>> Rows) Parse(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return ([], []);
            }

            // Line endings become LF first, so ParseRecords treats CRLF and a lone CR like LF.
            // CRLF must be replaced before a lone CR, or each CRLF would become two line breaks.
            List<List<string>> records = ParseRecords(text.Replace("\r\n", "\n").Replace("\r", "\n"));
            if (records.Count == 0)
            {
                return ([], []);
            }

            // Every field, headers included, loses the apostrophe that Serialize added before
            // formula characters.
            List<string> headers = records[0].Select(DenormalizeFormula).ToList();
            List<List<string>> rows = records.Skip(1).Select((List<string> r) => r.Select(DenormalizeFormula).ToList()).ToList();
            return (headers, rows);
        }

        /// <summary>
        /// Reads the text one character at a time. Outside quotes, a comma ends a field and LF ends
        /// a record; inside quotes every character, LF and commas included, is kept, and a doubled
        /// quote yields one literal quote. A quote outside quotes starts quoting wherever it
        /// appears, so a"b,c"d reads as the single field ab,cd.
        /// </summary>
        private static List<List<string>> ParseRecords(string text)
        {
            List<List<string>> records = [];
            StringBuilder field = new StringBuilder();
            List<string> current = [];
            bool inQuotes = false;
            // sawQuote makes a line holding only "" produce a record with one empty field instead
            // of being dropped as a blank line; Serialize writes exactly that for a single empty
            // cell.
            bool sawQuote = false;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            field.Append('"');
                            i += 2;
                        }
                        else
                        {
                            inQuotes = false;
                            i++;
                        }
                    }
                    else
                    {
                        field.Append(c);
                        i++;
                    }

                    continue;
                }

                switch (c)
                {
                    case '"':
                        inQuotes = true;
                        sawQuote = true;
                        break;
                    case ',':
                        current.Add(field.ToString());
                        field.Clear();
                        break;
                    case '\r':
                        break;
                    case '\n':
                        // A record is kept when it has text, an earlier field or a quote. An empty
                        // line has none of these and is skipped, while a line holding only ","
                        // yields two empty fields.
                        if (field.Length > 0 || current.Count > 0 || sawQuote)
                        {
                            current.Add(field.ToString());
                            records.Add(current);
                        }

                        field.Clear();
                        current = [];
                        sawQuote = false;
                        break;
                    default:
                        field.Append(c);
                        break;
                }

                i++;
            }

            // Flushes the last record when the text has no trailing newline, using the same keep
            // rule.
            if (field.Length > 0 || current.Count > 0 || sawQuote)
            {
                current.Add(field.ToString());
                records.Add(current);
            }

            // 빈 줄은 버린다.
            return records;
        }

        // 중립화로 붙인 선도 작은따옴표를 벗긴다.
        internal static string DenormalizeFormula(string s)
        {
            // Strips only an apostrophe that is followed by one of the formula characters:
            // "'=SUM(A1)" becomes "=SUM(A1)", while "'abc" and a lone "'" stay unchanged.
            if (s.Length < 2 || s[0] != '\'' || !FormulaLeadingChars.Contains(s[1]))
            {
                return s;
            }

            return s.Substring(1);
        }

        // Parse()의 짝: 각 필드를 중립화·이스케이프해 직렬화한다.
        public static string Serialize(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows)
        {
            // A header or row made of one empty cell is written as "" so ParseRecords keeps it
            // instead of discarding an empty line; a row of two empty cells becomes ",".
            List<string> lines = [headers.Count == 1 && headers[0].Length == 0 ? "\"\"" : string.Join(",", headers.Select(Escape))];
            foreach (IReadOnlyList<string> row in rows)
            {
                lines.Add(row.Count == 1 && row[0].Length == 0 ? "\"\"" : string.Join(",", row.Select(Escape)));
            }

            // Lines are joined with CRLF and no trailing line break; Parse reads this back because
            // it normalizes CRLF and flushes the last record.
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Neutralizes first, then quotes the field if it contains a comma, quote, LF or CR,
        /// doubling the quotes inside: =a,b becomes '=a,b and then "'=a,b".
        /// </summary>
        private static string Escape(string field)
        {
            string neutralized = NeutralizeFormula(field);
            if (neutralized.Contains(',') || neutralized.Contains('"') || neutralized.Contains('\n') || neutralized.Contains('\r'))
            {
                return "\"" + neutralized.Replace("\"", "\"\"") + "\"";
            }

            return neutralized;
        }

        internal static string NeutralizeFormula(string s)
        {
            if (s.Length == 0 || !FormulaLeadingChars.Contains(s[0]))
            {
                return s;
            }

            // Numbers that start with + or - stay unprefixed, so -5 and +1.5e3 are written as is,
            // while -abc becomes '-abc. Leading whitespace is not among the allowed styles, so a
            // tab followed by digits still gets the apostrophe.
            if (double.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var _))
            {
                return s;
            }

            return "'" + s;
        }

        /// <summary>
        /// WasAscii only matters for UTF-8, where EncodeLike adds a mark when an ASCII-only source
        /// now holds non-ASCII text.
        /// </summary>
        public sealed record CsvTextEncoding(Encoding Encoding, bool HadBom, bool WasAscii = false)
        {
            /// <summary>
            /// A new file is treated as mark-less ASCII UTF-8, so EncodeLike writes it bare while
            /// it stays ASCII and with a mark once it holds other characters.
            /// </summary>
            public static CsvTextEncoding NewFile { get; } = new CsvTextEncoding(Utf8Strict, HadBom: false, WasAscii: true);

            public string Label
            {
                get
                {
                    int codePage = Encoding.CodePage;
                    string name = codePage switch
                    {
                        65001 => "utf-8",
                        949 => "cp949",
                        51949 => "euc-kr",
                        1200 => "utf-16le",
                        1201 => "utf-16be",
                        _ => "cp" + codePage.ToString(CultureInfo.InvariantCulture),
                    };
                    // UTF-16LE with a mark gives utf-16le-bom, and an unlisted code page such as
                    // 1252 gives cp1252.
                    return HadBom ? name + "-bom" : name;
                }
            }
        }
    }
}
