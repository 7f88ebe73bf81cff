using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// JSON helpers for language-model replies: stripping code fences, extracting the payload,
/// decoding it into a typed value and parsing a JSON object.
/// </summary>
public static class LLMJSONTool
{
    /// <summary>
    /// The label part allows tags like "json", "c++" or "objective-c"; only the fence marker and
    /// label are removed, not surrounding lines.
    /// </summary>
    static readonly Regex FenceRx = new Regex(
        @"```[A-Za-z0-9_+\-]*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    static readonly JsonSerializerOptions SnakeOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    static readonly JsonSerializerOptions PlainOptions = new JsonSerializerOptions();

    // Removes every code fence (with its language label) and trims the result.
    public static string StripFences(string raw) => FenceRx.Replace(raw ?? string.Empty, string.Empty).Trim();

    // When the trimmed reply starts with a code fence, drops the fence's header line and
    // everything from the last closing fence on; returns the trimmed payload.
    public static string ExtractPayload(string raw)
    {
        string trimmed = (raw ?? string.Empty).Trim();

        // Only a reply that begins with a fence is unwrapped; prose before a fence leaves the text
        // unchanged and usually makes decoding fail.
        if (trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            // A. Skip to the first newline (drop the fence's language header line).
            int lineEnd = trimmed.IndexOf('\n');

            if (lineEnd >= 0)
            {
                // With no newline the whole fence line stays, and the later LastIndexOf finds the
                // opening fence itself, leaving an empty payload.
                trimmed = trimmed.Substring(lineEnd + 1);
            }

            // B. If a closing fence remains, strip everything at-and-after it.
            int closing = trimmed.LastIndexOf("```", StringComparison.Ordinal);

            if (closing >= 0)
            {
                trimmed = trimmed.Substring(0, closing);
            }
        }

        return trimmed.Trim();
    }

    // Extracts the payload and deserializes it (snake_case property names by default). A null
    // value or a serializer error yields a failure carrying the first 200 chars of the payload.
    public static DecodeOutcome<T> Decode<T>(string raw, bool convertSnakeCase = true)
    {
        string payload = ExtractPayload(raw);
        JsonSerializerOptions options = convertSnakeCase ? SnakeOptions : PlainOptions;

        try
        {
            T? value = JsonSerializer.Deserialize<T>(payload, options);

            if (value is null)
            {
                // Deserializing the JSON literal "null" returns null without throwing, so it is
                // reported as a failure here.
                return DecodeOutcome<T>.Failure("Decoded value was null", Prefix(payload, 200));
            }

            return DecodeOutcome<T>.Success(value);
        }
        catch (JsonException jsonError)
        {
            return DecodeOutcome<T>.Failure(jsonError.Message, Prefix(payload, 200));
        }
        catch (NotSupportedException shapeError)
        {
            return DecodeOutcome<T>.Failure(shapeError.Message, Prefix(payload, 200));
        }
    }

    // The text from the first '{' through the last '}'; null on null/empty input or when no
    // such braces are found in order.
    public static string? ExtractObjectPayload(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        int start = raw.IndexOf('{');
        int end = raw.LastIndexOf('}');

        // start > end covers text such as "} ... {" where braces appear in the wrong order.
        if (start < 0 || end < 0 || start > end)
        {
            return null;
        }

        return raw.Substring(start, end + 1 - start);
    }

    // Parses the object payload; null when there is no payload, the JSON is malformed or the
    // root is not an object. The caller owns the returned document.
    public static JsonDocument? ParseObject(string? raw)
    {
        string? payload = ExtractObjectPayload(raw);

        if (payload is null)
        {
            return null;
        }

        try
        {
            JsonDocument document = JsonDocument.Parse(payload);

            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                // The document owns pooled buffers, so a rejected non-object root is disposed
                // before returning null.
                document.Dispose();
                return null;
            }

            return document;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static string Prefix(string s, int max) => TextClip.Prefix(s, max);

    // The result of Decode: a value on success, or a reason plus a payload prefix on failure.
    public readonly struct DecodeOutcome<T>
    {
        /// <summary>True for a decoded value.</summary>
        public bool IsSuccess { get; }

        /// <summary>The decoded value; default on failure.</summary>
        public T? Value { get; }

        /// <summary>The failure reason (empty on success).</summary>
        public string Reason { get; }

        /// <summary>The start of the payload that failed to decode (empty on success).</summary>
        public string PayloadPrefix { get; }

        DecodeOutcome(bool isSuccess, T? value, string reason, string payloadPrefix)
        {
            IsSuccess = isSuccess;
            Value = value;
            Reason = reason;
            PayloadPrefix = payloadPrefix;
        }

        /// <summary>Successful decode.</summary>
        public static DecodeOutcome<T> Success(T value) =>
            new DecodeOutcome<T>(isSuccess: true, value: value, reason: string.Empty, payloadPrefix: string.Empty);

        /// <summary>Failed decode.</summary>
        public static DecodeOutcome<T> Failure(string reason, string payloadPrefix) =>
            new DecodeOutcome<T>(isSuccess: false, value: default, reason: reason, payloadPrefix: payloadPrefix);
    }
}
