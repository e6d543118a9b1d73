/*
 * A public sealed configuration type whose only member is an empty public parameterless
 * constructor, so its instances carry no state.
 */
using System.Net.Http;
using Windows.Devices.Geolocation;
using Windows.System.Profile;
using DraleRel.adplay;
using DraleRel.Logging;
using DraleRel.shared.Controllers;
using DraleRel.shared.Controllers._6._8.x;
using DraleRel.shared.Controllers._6._9.x;
using DraleRel.shared.Controllers.Mraid;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Controllers._6._11.x;

namespace DraleRel
{
    public sealed class DraleRelConfig
    {
        public DraleRelConfig() {}
    }
}
