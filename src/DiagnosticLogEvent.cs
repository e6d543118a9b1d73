/*
 * Renders a log event as one text line: local time to milliseconds, level, type name, message,
 * then any exception details.
 */
using System;

namespace DraleRel
{
    public sealed partial class DiagnosticLogEvent : IDiagnosticLogEventClass
    {
        public override string ToString()
        {
            return $@"{DateTime.Now.ToString("dd/MMM HH:mm:ss.fff")} {Level.ToString()} {Type.Name} {Message} {(Exception != null ? Exception.Message + "\r\n" + Exception.StackTrace : "")}";
        }
    }
}
