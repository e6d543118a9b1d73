/*
 * Exposes a single settable IsEnabled switch.
 */
namespace DraleRel.shared.Controllers._6._9.x
{
    using Windows.Data.Json;


    internal interface IHbPreCacheController
    {
        bool IsEnabled { get; set; }
    }
}
