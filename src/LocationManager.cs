/*
 * Holds the device's last known coordinate and refreshes it in a loop. The constructor starts a
 * background pass, and each pass gets a position on the UI thread, stores it, and schedules the
 * next pass after the environment's LocationUpdateDelay. AsUrlPost turns the stored coordinate
 * into form fields for a request. The namespace must already be registered in InstanceManager,
 * because both the logger and the delay are read from its entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using Windows.Devices.Geolocation;

namespace DraleRel
{
    internal class LocationManager : ILocationManager
    {
        private IDiagnosticLog Log;
        private String ns;

        public LocationManager(String ns)
        {
            this.ns = ns;
            Log = InstanceManager.Environemnt[ns].GetLogger<LocationManager>();
            Task.Run(() => { UpdateLocation(); });
        }


        public Geocoordinate Location { get; private set; }

        public bool IsLocationAvailable
        {
            get
            {
                return Location != null;
            }
        }

        private async Task UpdateLocation()
        {
            try
            {
                Log.Trace("Updating location");
                await MiscUtils.ExecuteActionInUIThreadAsync(async () =>
                {
                    try
                    {
                        var position = await new Geolocator().GetGeopositionAsync();
                        Location = position.Coordinate;
                        // The next pass is scheduled only after a successful fix, so a failing
                        // GetGeopositionAsync logs the error and ends the loop. The continuation
                        // is not awaited, so this pass returns without waiting out the delay.
                        Task.Delay(InstanceManager.Environemnt[ns].LocationUpdateDelay).ContinueWith(task => UpdateLocation());
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Can not update location (1)", ex);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                Log.Error("Can not update location", ex);
            }

        }

        public Dictionary<string, string> AsUrlPost()
        {
            // Gives an empty dictionary until the first fix arrives, so callers can merge the
            // result unconditionally.
            if (!IsLocationAvailable)
            {
                return new Dictionary<string, string>();
            }
            var posClass = new Dictionary<string, string>();

            posClass.Add("device[ext][zenteza][windows][location][accuracyMeters]", Location.Accuracy.ToString(CultureInfo.InvariantCulture));
            posClass.Add("device[ext][zenteza][windows][location][lat]", Location.Point.Position.Latitude.ToString(CultureInfo.InvariantCulture));
            posClass.Add("device[ext][zenteza][windows][location][long]", Location.Point.Position.Longitude.ToString(CultureInfo.InvariantCulture));
            // Speed is optional and can be NaN or infinite. Each of those cases is sent as "0".
            posClass.Add("device[ext][zenteza][windows][location][speedMetersPerSecond]", (Location.Speed.HasValue && !double.IsNaN(Location.Speed.Value) && !double.IsInfinity(Location.Speed.Value)) ? Location.Speed.Value.ToString(CultureInfo.InvariantCulture) : "0");
            // Only the time of day is sent, not the date: a timestamp at 14:30:00.250 becomes
            // 52200250.
            posClass.Add("device[ext][zenteza][windows][location][timestampMillis]", Math.Round(Location.Timestamp.TimeOfDay.TotalMilliseconds).ToString());
            return posClass;
        }
    }
}
