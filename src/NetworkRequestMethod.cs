/*
 * Lists the request methods GET, POST and POSTJSON as 1 to 3; data contracts serialize each one as
 * that digit.
 */
using System.Runtime.Serialization;

namespace DraleRel
{
    [DataContract]
    internal enum NetworkRequestMethod
    {
        [EnumMember(Value = "1")]
        GET=1,
        [EnumMember(Value = "2")]
        POST=2,
        [EnumMember(Value = "3")]
		POSTJSON=3
    }
}
