/*
 * Records who set GDPR consent; explicit ints keep stored values stable.
 */
namespace DraleRel.shared.Models.Compliance
{
    internal enum GdprConsentSourceKind : int
    {
        Publisher = 0,
        ZentezaModal = 1,
    }
}
