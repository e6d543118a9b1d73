/*
 * Gives the request lifecycle NEW, SENT, DONE as 1 to 3; no member is 0, so a default value
 * matches none of them.
 */
using System.Runtime.Serialization;

namespace DraleRel
{
	[DataContract]
	internal enum NetworkRequestState
	{
		[EnumMember(Value = "1")]
		NEW = 1,
		[EnumMember(Value = "2")]
		SENT = 2,
		[EnumMember(Value = "3")]
		DONE = 3
	}
}
