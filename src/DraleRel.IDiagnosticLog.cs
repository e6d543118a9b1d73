/*
 * Logging contract with one method per severity, each taking any number of values, plus one that
 * takes an exception directly.
 */
using System;

namespace DraleRel
{
    internal interface IDiagnosticLog
    {
        void Trace(params object[] values);
        void Info(params object[] values);
        void Warn(params object[] values);
        void Error(params object[] values);
        void Fatal(params object[] values);
        void Debug(params object[] values);
        void Exception(Exception ex);
    }
}
