/*
 * Chooses JSON or XML for stored table records, driven by the static UseJsonStorage switch. With
 * the switch on, table file names get a ".v2" suffix, keeping them apart from the XML-era files.
 * Six record types, matched by the simple name of their type, then go through the JSON serializer.
 * Every other type, and every type when the switch is off, uses XML. A record reads back only if
 * Deserialize sees the same switch value and type name that Serialize saw.
 */
using DraleRel.shared.Models;
using DraleRel.shared.Models.DataSerialization;
using System.IO;

namespace DraleRel.shared.Controllers
{
    internal class DataStorageController
    {
        private const string JsonSerializationExtension = "v2";

        /// <summary>
        /// Static and settable, so one value applies to every caller. Changing it between a write
        /// and a read makes Deserialize pick a different format from the one that was written.
        /// </summary>
        internal static bool UseJsonStorage { get; set; } = true;

        internal static string GetTableFileName(string tableName)
        {
            if (UseJsonStorage)
            {
                // For example, table "AdBundle" becomes "AdBundle.v2".
                return $"{tableName}.{JsonSerializationExtension}";
            }

            return tableName;
        }

        internal static void Serialize<T>(T obj, MemoryStream ms) where T:DBEntity
        {
            if (UseJsonStorage)
            {
                // Matching uses the runtime type's simple name; Deserialize uses T's name instead.
                // Namespaces play no part.
                var type = obj.GetType().Name;
                switch (type)
                {
                    case "CleverCacheDataRow":
                    case "NetworkRequest":
                    case "AdSession":
                    case "AdBundle":
                    case "SessionDataRow2":
                    case "SdkVisionDataRow":
                        SerializeDeserializeJson.Serialize<T>(obj, ms);
                        return;
                }
            }

            SerializeDeserializeXml.Serialize<T>(obj, ms);
        }

        internal static T Deserialize<T>(byte[] buffer)
        {
            if (UseJsonStorage)
            {
                switch (typeof(T).Name)
                {
                    case "SdkVisionDataRow":
                        // The cast through object is needed because T is generic. If T is a
                        // different type that happens to share this simple name, the cast throws
                        // InvalidCastException.
                        return (T)(object)SerializeDeserializeJson.Deserialize<Models.SdkVision.SdkVisionDataRow>(buffer);
                    case "CleverCacheDataRow":
                        return (T)(object)SerializeDeserializeJson.Deserialize<Models.CleverCache.CleverCacheDataRow>(buffer);
                    case "NetworkRequest":
                        return (T)(object)SerializeDeserializeJson.Deserialize<NetworkRequest>(buffer);
                    case "AdSession":
                        return (T)(object)SerializeDeserializeJson.Deserialize<AdSession>(buffer);
                    case "AdBundle":
                        return (T)(object)SerializeDeserializeJson.Deserialize<AdBundle>(buffer);
                    case "SessionDataRow2":
                        return (T)(object)SerializeDeserializeJson.Deserialize<Models.SessionData.Events.SessionDataRow2>(buffer);
                }
            }

            // Reached for every type not listed above, and for all types when JSON storage is off.
            return SerializeDeserializeXml.Deserialize<T>(buffer);
        }
    }
}
