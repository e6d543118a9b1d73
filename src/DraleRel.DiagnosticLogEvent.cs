/*
 * A sealed public log event type exposing only construction and ToString.
 */
namespace DraleRel
{
    public sealed partial class DiagnosticLogEvent
    {
    }
}
