/*
 * Deserializes values whose declared type is SyncItem into a concrete TSyncItem, falling back to
 * FutureSyncItem when the JSON has properties that TSyncItem lacks. The token is buffered once and
 * read twice: first strictly, then leniently. The serializer's missing-member setting is changed
 * temporarily and always restored. This converter only reads; writing uses Json.NET's default
 * behavior.
 */
using System;
using JetBrains.Annotations;
using Libronix.Utility.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorvinix.Sync
{
    /// <summary>
    /// JSON converter for objects derived from <see cref="SyncItem"/>, which excludes <see cref="SyncItem"/> itself.
    /// </summary>
    /// <typeparam name="TSyncItem">Type derived from <see cref="SyncItem"/>.</typeparam>
    [UsedImplicitly]
    public class SyncItemJsonConverter<TSyncItem>
        : JsonConverter
        where TSyncItem : SyncItem, new()
    {
        // ReSharper disable once StaticFieldInGenericType
        private static readonly Logger Log = LogManager.GetLogger("SyncItemJsonConverter");

        /// <inheritdoc />
        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact SyncItem type, so properties already declared as a derived
            // type bypass this converter.
            return objectType.Equals(typeof(SyncItem));
        }

        /// <inheritdoc />
        public override bool CanWrite
        {
            // With CanWrite false, Json.NET does not call WriteJson and serializes items normally.
            get { return false; }
        }

        /// <inheritdoc />
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null becomes a null item without creating any instance.
            if (reader.TokenType == JsonToken.Null)
                return null;

            // The token is loaded into memory so that both populate attempts can read it from the
            // start.
            JToken jToken = JToken.ReadFrom(reader);
            MissingMemberHandling missingMemberHandling = serializer.MissingMemberHandling;
            try
            {
                // Try to read a known item type.
                var item = new TSyncItem();
                try
                {
                    // Error makes any JSON property with no matching TSyncItem member throw, so
                    // content from a newer format is detected rather than silently dropped.
                    serializer.MissingMemberHandling = MissingMemberHandling.Error;
                    serializer.Populate(jToken.CreateReader(), item);
                    return item;
                }
                catch (JsonSerializationException e)
                {
                    // Log and fall through to read a "future item".
                    Log.Warn("Error reading JSON for {0}: {1}", typeof(TSyncItem), e.Message);
                }

                // Read a "future item".
                serializer.MissingMemberHandling = MissingMemberHandling.Ignore;
                // The fallback ignores unknown members, so the shared fields still load; the rest
                // of the content is not kept on the returned object.
                var futureSyncItem = new FutureSyncItem();
                serializer.Populate(jToken.CreateReader(), futureSyncItem);
                return futureSyncItem;
            }
            finally
            {
                // Restore serializer's configuration.
                serializer.MissingMemberHandling = missingMemberHandling;
            }
        }
    }
}
