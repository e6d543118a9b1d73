/*
 * A generic logger that tags each message with its type argument T. It forwards every message,
 * with a level, to the single ILogConsumer given to the constructor. The level methods pass their
 * values through unchanged. Exception expands an exception chain into several Error entries.
 */
using System;

namespace DraleRel
{
    internal class Logger<T> : IDiagnosticLog
    {
        private ILogConsumer dst;

        public Logger(ILogConsumer dest)
        {
            dst = dest;
        }

        public void Debug(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Debug, values);
        }

        public void Error(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Error, values);
        }

        public void Fatal(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Fatal, values);
        }

        public void Info(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Info, values);
        }

        public void Trace(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Trace, values);
        }

        public void Warn(params object[] values)
        {
            dst.Log(typeof(T), LogLevel.Warn, values);
        }

        /// <summary>
        /// For each exception in the chain, logs the message and the full ToString text as separate
        /// entries. It starts with the outer exception and then follows InnerException until it is
        /// null.
        /// </summary>
        public void Exception(Exception ex)
        {
            Error(String.Format("Outer Message: {0}", ex.Message));
            Error(ex.ToString());

            Exception inner = ex.InnerException;
            while (inner != null)
            {
                Error("Inner Exception:");
                Error(String.Format("Inner Message: {0}", inner.Message));
                Error(inner.ToString());
                inner = inner.InnerException;
            }
        }
    }
}
