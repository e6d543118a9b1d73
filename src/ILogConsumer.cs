/*
 * Receives log entries as a source type, a level and any number of values.
 */
using System;

namespace DraleRel
{
    internal interface ILogConsumer
    {
        void Log(Type t, LogLevel level, params object[] values);
    }
}
