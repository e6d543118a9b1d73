/*
 * Public CCPA consent values that AdFactory reads and updates, numbered from 1.
 */
namespace DraleRel
{
    public enum CcpaConsentStatus : int
    {
        OptedIn = 1,
        OptedOut = 2,
    }
}
