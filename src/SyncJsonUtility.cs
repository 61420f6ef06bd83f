/*
 * Builds the Json.NET converter list and the Libronix input and output settings for a given item
 * type. Each registers a SyncItemJsonConverter so that values declared as SyncItem read back as
 * TSyncItem, or as FutureSyncItem when the format is newer. Each call creates fresh objects.
 */
using System.Collections.ObjectModel;
using JetBrains.Annotations;
using Libronix.Utility;
using Libronix.Utility.Json;
using Newtonsoft.Json;

namespace Lorvinix.Sync
{
    /// <summary>
    /// Methods for working with JSON'd <see cref="SyncItem"/> objects.
    /// </summary>
    [PublicAPI]
    public static class SyncJsonUtility
    {
        /// <summary>
        /// Returns converters for the given <see cref="SyncItem"/> type.
        /// </summary>
        /// <typeparam name="TSyncItem">A type derived from <see cref="SyncItem"/>.</typeparam>
        /// <returns>The converters to use.</returns>
        public static ReadOnlyCollection<JsonConverter> CreateConverters<TSyncItem>()
            where TSyncItem : SyncItem, new()
        {
            // One converter is enough because SyncItemJsonConverter handles every value declared
            // as SyncItem.
            return ListUtility.CreateReadOnlyCollection<JsonConverter>
            (
                new SyncItemJsonConverter<TSyncItem>()
            );
        }

        /// <summary>
        /// Returns input settings for the given <see cref="SyncItem"/> type.
        /// </summary>
        /// <typeparam name="TSyncItem">A type derived from <see cref="SyncItem"/>.</typeparam>
        /// <returns>The input settings to use.</returns>
        public static JsonInputSettings CreateInputSettings<TSyncItem>()
            where TSyncItem : SyncItem, new()
        {
            // Readers use these settings so that SyncItem-typed items, such as Items in
            // SyncLatestItemsResult<SyncItem>, become concrete objects.
            return new JsonInputSettings()
            {
                Converters = CreateConverters<TSyncItem>(),
            };
        }

        /// <summary>
        /// Returns output settings for the given <see cref="SyncItem"/> type.
        /// </summary>
        /// <typeparam name="TSyncItem">A type derived from <see cref="SyncItem"/>.</typeparam>
        /// <returns>The output settings to use.</returns>
        public static JsonOutputSettings CreateOutputSettings<TSyncItem>()
            where TSyncItem : SyncItem, new()
        {
            // This converter has CanWrite set to false, so writing falls back to default
            // serialization; including it keeps the converter list the same for both directions.
            return new JsonOutputSettings()
            {
                Converters = CreateConverters<TSyncItem>(),
            };
        }
    }
}
