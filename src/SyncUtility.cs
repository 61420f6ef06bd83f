/*
 * Defines what a legal item ID is and how to build one from any text, and swaps items that fail
 * validation for a FutureSyncItem. A legal ID has 1 to MaxIdLength characters, each from '!' to
 * '~', which is printable ASCII without space. Text is made legal by URL-encoding the characters
 * outside that range. If the result is still too long, it is shortened and a SHA-1 hash is added.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;
using Libronix.Utility;
using Libronix.Utility.Logging;

namespace Lorvinix.Sync
{
    [PublicAPI]
    public static class SyncUtility
    {
        /// <summary>
        /// A static readonly field rather than a const, so other assemblies read its value at run
        /// time.
        /// </summary>
        public static readonly int MaxIdLength = 100;
        public static bool IsLegalId(string id)
        {
            // Null and empty IDs are illegal. For example, "a b" fails because space is below '!',
            // and a 101-character ID fails on length.
            return !string.IsNullOrEmpty(id) && id.Length <= MaxIdLength && id.ToCharArray().All(IsLegalIdChar);
        }
        public static string CreateLegalIdFromText(string text)
        {
            // Every character outside '!'..'~' is encoded: spaces become '+', and other characters
            // become bytes prefixed with '`'. Text already legal and short enough is returned
            // unchanged.
            text = UrlEncoding.Encode(text, s_urlEncodingSettings);
            if (text.Length <= MaxIdLength)
                return text;
            // The hash covers the full encoded text, so different long inputs with the same prefix
            // still get different IDs.
            byte[] utf8 = Encoding.UTF8.GetBytes(text);
            byte[] sha1;
            using (var sha = SHA1.Create())
            {
                sha1 = sha.ComputeHash(utf8);
            }
            string hash = ByteUtility.ToString(sha1).ToLowerInvariant();
            // The result is the prefix, then '~', then the hash, exactly MaxIdLength characters
            // long. For example, a 40-character hash keeps 59 characters of the encoded text.
            return text.Substring(0, MaxIdLength - hash.Length - 1) + "~" + hash;
        }

        /// <summary>
        /// Returns <paramref name="item"/> if it is valid; otherwise a <see cref="FutureSyncItem"/>.
        /// </summary>
        public static SyncItem ReplaceInvalidSyncItem([NotNull] SyncItem item)
        {
            try
            {
                // Only SyncItemException is caught; any other exception from Validate propagates
                // to the caller.
                item.Validate();
                return item;
            }
            catch (SyncItemException ex)
            {
                Log.Warn("{0} from JSON is not valid: {1}.  DocumentId: {2}", item.GetType(), ex.Message, item.Id);
                // Only the four shared fields carry over, so the replacement still marks the
                // item's ID, revision and deleted state.
                return new FutureSyncItem
                {
                    Id = item.Id,
                    IsDeleted = item.IsDeleted,
                    ModifiedDate = item.ModifiedDate,
                    RevisionNumber = item.RevisionNumber
                };
            }
        }

        private static bool IsLegalIdChar(char ch)
        {
            // This range excludes control characters, space, DEL and every non-ASCII character.
            return ch >= '!' && ch <= '~';
        }

        private static readonly Logger Log = LogManager.GetLogger("SyncUtility");

        /// <summary>
        /// ShouldEncodeChar reuses IsLegalIdChar, so an encoded ID passes IsLegalId except for
        /// length.
        /// </summary>
        private static readonly UrlEncodingSettings s_urlEncodingSettings = new UrlEncodingSettings
        {
            EncodedBytePrefixChar = '`',
            EncodedSpaceChar = '+',
            ShouldEncodeChar = ch => !IsLegalIdChar(ch),
        };
    }
}
