/*
 * Event arguments that report the outcome of one network request. They carry the request Id,
 * grouping ids and URL back to listeners, together with the outcome, status code, payload, file
 * flag and RetryAfter value.
 */
using System;

namespace DraleRel
{
    internal class NetworkResult : EventArgs
    {
        public String Id { get; set; }

        public NetworkResultStatus Result { get; set; }

        public Int32 Status { get; set; }

        public String Data { get; set; }
        public String Group { get; set; }
        public String Cid { get; set; }
        public String Cid2 { get; set; }
        public Boolean IsFile { get; set; }

        public UInt64 RetryAfter { get; set; }

        public String Url { get; internal set; }

        public DateTimeOffset? LastModifiedHeader { get; internal set; }
    }
}
