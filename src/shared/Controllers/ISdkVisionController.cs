/*
 * Records ad views per placement and remembers a field from the config reply. It writes its
 * settings into a reply, adds its data to an outgoing dictionary when needed, and returns the
 * stored rows. Callers can await its pending work.
 */
namespace DraleRel.shared.Controllers
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Models;
    using Models.SdkVision;
    using Windows.Data.Json;

    
    interface ISdkVisionController
    {
        bool Enabled { get; set; }

        Task WaitForCompletionOfAllTasks();

        void SaveAdView(string placement, AdBundle playingBundle);

        void RememberDataScienceCacheField(JsonObject reply);

        void GetSdkVisionSettings(JsonObject reply);
        Task AddSdkVisionDataIfNeeded(Dictionary<string, string> data);
        Task<List<SdkVisionDataRow>> GetCurrentDatabaseData();
    }
}
