/*
 * Saves the last configuration string, clears bundles when a new one changes placements, and
 * answers whether a given placement changed.
 */
namespace DraleRel.shared.Controllers
{
    using System.Threading.Tasks;
    using Windows.Data.Json;

    internal interface IConfigController
    {
        Task<bool> SaveLastConfig(string config);
        Task<bool> ClearBundlesIfPlacementsChanged(string newConfig);
        JsonArray GetPlacementsArray(JsonObject reply);
        bool DidPlacementChangeInLastConfig(string placement);
    }
}
