/*
 * Exposes the device geolocation, whether one is available, and a string map of it for posting.
 */
using System.Collections.Generic;
using Windows.Devices.Geolocation;

namespace DraleRel
{
    internal interface ILocationManager
    {
        Geocoordinate Location { get; }
        bool IsLocationAvailable { get; }
        Dictionary<string, string> AsUrlPost();
    }
}
