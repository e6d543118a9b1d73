/*
 * Gives the outcome of a request as DONE or ERROR, numbered 1 and 2 for serialization.
 */
using System.Runtime.Serialization;

namespace DraleRel
{
    [DataContract]
    internal enum NetworkResultStatus
    {
        [EnumMember(Value = "1")]
        DONE = 1,
        [EnumMember(Value = "2")]
        ERROR = 2,
    }
}
