/*
 * Flattens a node config into a parameter dictionary: it serializes the config to JSON without
 * null properties, parses that back with McpJson.ParseObject, then keeps only entries whose value
 * is neither null nor read by McpParams.AsString as an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class NodeConfigEncodeTool
{
    public static Dictionary<string, object?> Encode(WorkflowNodeConfig config)
    {
        try
        {
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            string encoded = JsonSerializer.Serialize(config, options);
            Dictionary<string, object?>? parameters = McpJson.ParseObject(encoded);

            if (parameters is null)
            {
                return new();
            }

            return parameters
                .Where(kv =>
                {
                    // A value that McpParams.AsString reads as a string is kept only when it is
                    // non-empty.
                    string? s = McpParams.AsString(kv.Value);

                    if (s != null)
                    {
                        return s.Length > 0;
                    }

                    return kv.Value != null;
                })
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        catch
        {
            // Any exception from serializing or parsing yields an empty dictionary rather than
            // propagating.
            return new();
        }
    }
}
