/*
 * Gives the expected result content as ANY or JSON, numbered 1 and 2, with matching contract
 * values.
 */
using System.Runtime.Serialization;

namespace DraleRel
{
    [DataContract]
    internal enum NetworkResultContentType
    {
        [EnumMember(Value = "1")]
        ANY = 1,
        [EnumMember(Value = "2")]
        JSON = 2
    }
}
