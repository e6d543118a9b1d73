/*
 * A sealed public log event type exposing only construction and ToString.
 */
namespace DraleRel
{
    public sealed class DiagnosticLogEvent
    {
        public extern DiagnosticLogEvent();
        public sealed override extern string ToString();
    }
}
