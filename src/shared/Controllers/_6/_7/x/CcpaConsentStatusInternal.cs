/*
 * Explicit int values starting at 1 keep stored CCPA statuses stable even if members are
 * reordered.
 */
namespace DraleRel.shared.Controllers._6._7.x
{
#pragma warning disable IDE1006 // Naming Styles
    enum CcpaConsentStatusInternal : int
    {
        OptedIn = 1,
        OptedOut = 2,
        Unknown = 3,
    }
}
