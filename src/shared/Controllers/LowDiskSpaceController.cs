/*
 * Answers whether free storage meets a fixed minimum before initialization, an ad request or an ad
 * asset download. Each check reads free space fresh from LocalStorage and compares it with a
 * static minimum; when its simulation flag is set, that check returns false without reading
 * storage at all.
 */
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
namespace DraleRel.shared.Controllers
{
    class LowDiskSpaceController
    {
        internal static double MinimumDiskSpaceForInit { get; set; }
        internal static double MinimumDiskSpaceForAd { get; set; }
        static LowDiskSpaceController()
        {
            // 50.0 * 1024 * 1024 evaluates to 52,428,800, which is compared directly against the
            // ulong free-space value.
            MinimumDiskSpaceForInit =  50.0 * 1024 * 1024;
            MinimumDiskSpaceForAd = 50.0 * 1024 * 1024;
        }

        /// <summary>
        /// Setting one of these true makes the matching check report false whatever the actual free
        /// space.
        /// </summary>
        internal static bool s_simulateNotEnoughSpaceForInit = false;
        internal static bool s_simulateNotEnoughSpaceForRequestAd = false;
        internal static bool s_simulateNotEnoughSpaceForAdAsset = false;

        internal static async Task<bool> HaveEnoughSpaceToInitialize()
        {
            return s_simulateNotEnoughSpaceForInit
                ? false
                : (await GetFreeSpace()) >= MinimumDiskSpaceForInit;
        }

        private static async Task<ulong> GetFreeSpace()
        {
            return await LocalStorage.GetFreeSpace();
        }

        internal static async Task<bool> HaveEnoughSpaceToRequestAd()
        {
            return s_simulateNotEnoughSpaceForRequestAd
                ? false
                : (await GetFreeSpace()) >= MinimumDiskSpaceForAd;
        }

        internal static async Task<bool> HaveEnoughSpaceToRequestAdAsset()
        {
            return s_simulateNotEnoughSpaceForAdAsset
                ? false
                : (await GetFreeSpace()) >= MinimumDiskSpaceForAd;
        }

        internal static async Task<bool> GenerallyHaveEnoughDiskSpace()
        {
            // Each check reads free space separately, and the second check is skipped once the
            // first fails.
            if (!(await HaveEnoughSpaceToRequestAd()))
                return false;
            if (!(await HaveEnoughSpaceToRequestAdAsset()))
                return false;
            return true;
        }
    }
}
