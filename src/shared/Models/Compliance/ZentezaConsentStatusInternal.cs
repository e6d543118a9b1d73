/*
 * Lists GDPR consent states with explicit ints. 0 is unknown, so a default value of the enum reads
 * as unknown.
 */
namespace DraleRel.shared.Models.Compliance
{
    internal enum ZentezaConsentStatusInternal : int
    {
        ZentezaConsentUnknown = 0,
        ZentezaConsentAccepted = 1,
        ZentezaConsentDenied = 2,
        VungledDeniedByTimeout = 3,
        Corrupted = 4,
    }
}
