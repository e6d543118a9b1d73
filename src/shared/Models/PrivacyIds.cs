#if NETFX_CORE
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.System.Profile;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
#endif

using System;

namespace DraleRel.shared.Models
{
    internal static class PrivacyIds
    {
        private static IDiagnosticLog s_log;
        static PrivacyIds()
        {
            try
            {
                if (InstanceManager.GetDefaultNameSpace() != null && InstanceManager.Environemnt.ContainsKey(InstanceManager.GetDefaultNameSpace()))
                {
                    s_log = InstanceManager.Environemnt[InstanceManager.GetDefaultNameSpace()].GetLogger<DeviceId>();
                }
            }
            catch (Exception) { /*You really need to catch all excptions in a constructor or bad stuff happens all over not letting init properly*/ }
        }

        internal static string SafelyGetRealAdvertisingId()
        {
            try
            {
                return Windows.System.UserProfile.AdvertisingManager.AdvertisingId;
            }
            catch (System.Exception ex)
            {
                s_log?.Error(ex.ToString());
                return string.Empty;
            }
        }

        internal static string GetApplicationSpecificHardwareId()
        {
            string deviceId = string.Empty;

            try
            {
                deviceId = getApplicationSpecificHardwareId();
            }
            catch (Exception ex)
            {
                s_log?.Warn(ex.ToString());
            }

            return deviceId;
        }

        private static string getApplicationSpecificHardwareId()
        {
            IBuffer buffer = Windows.System.Profile.HardwareIdentification.GetPackageSpecificToken(null).Id;
            DataReader reader = DataReader.FromBuffer(buffer);
            byte[] bytes = new byte[buffer.Length];
            reader.ReadBytes(bytes);

            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        
        internal static bool AdTrackingEnabled
        {
            get { return !string.IsNullOrWhiteSpace(SafelyGetRealAdvertisingId()); }
        }

        internal static string GetMsaidIfWeShould(bool platformDisabledMsaid)
        {
            if (!platformDisabledMsaid)
            {
                return SafelyGetRealAdvertisingId();
            }
            else
            {
                return String.Empty;
            }
        }

        internal static string GetAshwhidIfWeShould()
        {
            if (!DeviceInfo.s_disableAshwidTracking)
            {
                return GetApplicationSpecificHardwareId();
            }
            else
            {
                return String.Empty;
            }
        }
    }
}
