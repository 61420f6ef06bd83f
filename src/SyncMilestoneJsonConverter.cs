/*
 * Converts a SyncMilestone to and from its compact string form instead of a JSON object, relying
 * on SyncMilestone's ToString and FromString to round-trip.
 */
using System;
using JetBrains.Annotations;
using Libronix.Utility.Json.Converters;
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Converter for <see cref="SyncMilestone"/> en/dis-coding to and from JSON.
    /// </summary>
    public class SyncMilestoneJsonConverter
        : JsonConverterBase<SyncMilestone>
    {
        protected override void WriteCore(JsonWriter writer, SyncMilestone value, [UsedImplicitly] JsonSerializer serializer)
        {
            // The default milestone writes as an empty JSON string.
            writer.WriteValue(value.ToString());
        }

        protected override SyncMilestone ReadCore(JsonReader reader, [UsedImplicitly] JsonSerializer serializer)
        {
            // Any non-string token, including a number, is rejected with a FormatException.
            if (reader.TokenType != JsonToken.String)
                throw new FormatException("Expected string when parsing SyncMilestone.");
            // A string token always has a non-null value, so FromString returns a milestone and
            // GetValueOrDefault only unwraps it; "" gives the default milestone.
            return SyncMilestone.FromString(reader.Value.ToString()).GetValueOrDefault();
        }
    }
}
