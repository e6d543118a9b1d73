/*
 * Turns DBEntity records into XML bytes with DataContractSerializer and reads such bytes back;
 * writing uses the object's runtime type, reading uses the type argument T.
 */
namespace DraleRel.shared.Models.DataSerialization
{
    using System.IO;
    using System.Runtime.Serialization;

    internal class SerializeDeserializeXml
    {
        internal static void Serialize<T>(T obj, MemoryStream ms)
            where T : DBEntity
        {
            (new DataContractSerializer(obj.GetType())).WriteObject(ms, obj);
        }

        internal static T Deserialize<T>(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                return (T)(new DataContractSerializer(typeof(T)).ReadObject(ms));
            }
        }
    }
}
