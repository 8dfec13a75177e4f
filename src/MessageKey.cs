using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviRo;

/// <summary>
/// The replay data of an action on one message: the kind of action and the message's control id.
/// It is written as JSON under the property names the replay reads back.
/// </summary>
[JsonConverter(typeof(MessageKeyConverterFactory))]
public sealed record MessageKey<TKind, TControlId>(TKind Kind, TControlId ControlId);

internal sealed class MessageKeyConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
        => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(MessageKey<,>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(
            typeof(MessageKeyConverter<,>).MakeGenericType(typeToConvert.GetGenericArguments()))!;

    private sealed class MessageKeyConverter<TKind, TControlId> : JsonConverter<MessageKey<TKind, TControlId>>
    {
        public override MessageKey<TKind, TControlId>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            return new MessageKey<TKind, TControlId>(
                root.GetProperty(UiStrings.aNJ()).Deserialize<TKind>(options)!,
                root.GetProperty(UiStrings.anE()).Deserialize<TControlId>(options)!);
        }

        public override void Write(Utf8JsonWriter writer, MessageKey<TKind, TControlId> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(UiStrings.aNJ());
            JsonSerializer.Serialize(writer, value.Kind, options);
            writer.WritePropertyName(UiStrings.anE());
            JsonSerializer.Serialize(writer, value.ControlId, options);
            writer.WriteEndObject();
        }
    }
}
