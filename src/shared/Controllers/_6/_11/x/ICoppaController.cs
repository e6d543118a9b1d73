/*
 * Updates its state from a JSON config reply and exposes the PlatformDisabledMsaid flag.
 */
using Windows.Data.Json;

namespace DraleRel.shared.Controllers._6._11.x
{
    internal interface ICoppaController
    {
        bool UpdateAfterConfigResponse(JsonObject reply);

        bool PlatformDisabledMsaid { get; }
    }
}
