/*
 * Newtonsoft.Json converter for ComponentType. It accepts either an integer or a name and maps
 * anything it cannot match to Unknown instead of throwing. Values are always written as integers,
 * so they are read back through the integer branch.
 */
namespace rensaRen.Web
{
    using System;
    using Enums;
    using Newtonsoft.Json;

    /// <summary>
    /// Safely deserializes <see cref="ComponentType"/>: numeric values that are negative or not defined in the enum
    /// become <see cref="ComponentType.Unknown"/>.
    /// </summary>
    public class SafeComponentTypeConverter : JsonConverter<ComponentType>
    {
        public override ComponentType ReadJson(JsonReader reader, Type objectType, ComponentType existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Integer:
                    // Convert.ToInt32 throws OverflowException for an integer token outside the
                    // int range.
                    var numericValue = Convert.ToInt32(reader.Value);
                    // For example -1 gives Unknown even if defined, and a number with no matching
                    // member also gives Unknown.
                    return Enum.IsDefined(typeof(ComponentType), numericValue) && numericValue >= 0
                        ? (ComponentType)numericValue
                        : ComponentType.Unknown;
                case JsonToken.String:
                    // Names match case-insensitively. A numeric string also parses, and IsDefined
                    // then turns one with no matching member into Unknown.
                    return Enum.TryParse<ComponentType>((string)reader.Value, true, out var enumValue) && Enum.IsDefined(typeof(ComponentType), enumValue)
                        ? enumValue
                        : ComponentType.Unknown;
                default:
                    // Null, float, boolean and any other token type give Unknown.
                    return ComponentType.Unknown;
            }
        }

        public override void WriteJson(JsonWriter writer, ComponentType value, JsonSerializer serializer)
        {
            // Written as the underlying number, not the member name.
            writer.WriteValue((int)value);
        }
    }
}
