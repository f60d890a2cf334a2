/*
 * Rebuilds the wrapped function's schema once, at construction, by recursively copying it through
 * a writer while skipping object properties whose value is JSON null. Name and invocation pass
 * straight through to the inner function. The schema getter returns the same stored element on
 * every call.
 */
using System.Buffers;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Agent;

/// <summary>
/// An <see cref="AIFunction"/> wrapper that strips JSON-Schema properties whose value is <c>null</c>
/// (e.g. <c>{"items":null}</c>), which OpenAI rejects.
/// </summary>
internal sealed class SanitizedAIFunction : AIFunction
{
    private AIFunction _inner;

    private readonly JsonElement _schema;

    public SanitizedAIFunction(AIFunction inner)
    {
        _inner = inner;
        _schema = SanitizeSchema(_inner.JsonSchema);
    }

    public override string Name => _inner.Name;

    /// <summary>
    /// A null inner description is exposed as an empty string.
    /// </summary>
    public override string Description => _inner.Description ?? string.Empty;

    public override JsonElement JsonSchema => _schema;

    protected override ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
    {
        return _inner.InvokeAsync(arguments, cancellationToken);
    }

    private static JsonElement SanitizeSchema(JsonElement schema)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using var writer = new Utf8JsonWriter(buffer);
        WriteElement(writer, schema);
        // Flush before parsing so every written byte is in the buffer.
        writer.Flush();
        using JsonDocument jsonDocument = JsonDocument.Parse(buffer.WrittenMemory);
        // Cloning detaches the root from the document, which is disposed when this method returns.
        return jsonDocument.RootElement.Clone();
    }

    private static void WriteElement(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                {
                    writer.WriteStartObject();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // Only null property values are dropped. Null array items are kept, so
                        // {"a":null,"b":[null]} becomes {"b":[null]}.
                        if (property.Value.ValueKind != JsonValueKind.Null)
                        {
                            writer.WritePropertyName(property.Name);
                            WriteElement(writer, property.Value);
                        }
                    }

                    writer.WriteEndObject();
                    break;
                }
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (JsonElement item in element.EnumerateArray())
                {
                    WriteElement(writer, item);
                }

                writer.WriteEndArray();
                break;
            default:
                // Strings, numbers, booleans and null array items are copied verbatim.
                element.WriteTo(writer);
                break;
        }
    }
}
