/*
 * Holds a fixed table that pairs each Windows time zone name with an Olson (IANA) zone name and a
 * UTC offset kept as text. The static constructor fills it once, before TZMap is first used.
 * Entries run in order of offset from -12:00 to +14:00, and many Windows names share one offset.
 * Nothing here indexes the list, so finding an entry by name means scanning it.
 */
using System.Collections.Generic;

namespace DraleRel
{
    /// <summary>
    /// One row of the table; all three fields are public and are set by object initializers.
    /// </summary>
    class TimeZoneEntry
    {
        /// <summary>
        /// Windows time zone id, such as "Pacific Standard Time".
        /// </summary>
        public string Windows;
        /// <summary>
        /// Olson (IANA) name. For the fixed-offset Etc zones that standard reverses the sign, so
        /// "Etc/GMT+12" is paired with "-12:00".
        /// </summary>
        public string Olson;
        /// <summary>
        /// Stored as text, e.g. "+05:45" or "-03:30". Zero appears as "00:00" with no sign, so code
        /// that parses this field must accept both forms.
        /// </summary>
        public string UtcOffset;
    }

    static class TZMap
    {
        /// <summary>
        /// The table's only storage; it is already filled on first access because the static
        /// constructor runs before any use of TZMap.
        /// </summary>
        public static List<TimeZoneEntry> WindowsIanaMap;

        static TZMap()
        {
            // Example row: "India Standard Time" maps to "Asia/Calcutta" with "+05:30". Each
            // Windows name occurs once, so a scan by name finds at most one entry, but an offset
            // such as "-03:00" matches several rows.
            WindowsIanaMap = new List<TimeZoneEntry>
            {
                new TimeZoneEntry { Windows = "Dateline Standard Time", Olson = "Etc/GMT+12", UtcOffset = "-12:00" },
                new TimeZoneEntry { Windows = "UTC-11", Olson = "Etc/GMT+11", UtcOffset = "-11:00" },
                new TimeZoneEntry { Windows = "Hawaiian Standard Time", Olson = "Pacific/Honolulu", UtcOffset = "-10:00" },
                new TimeZoneEntry { Windows = "Alaskan Standard Time", Olson = "America/Anchorage", UtcOffset = "-09:00" },
                new TimeZoneEntry { Windows = "Pacific Standard Time", Olson = "America/Los_Angeles", UtcOffset = "-08:00" },
                new TimeZoneEntry { Windows = "Pacific Standard Time (Mexico)", Olson = "America/Santa_Isabel", UtcOffset = "-08:00" },
                new TimeZoneEntry { Windows = "US Mountain Standard Time", Olson = "America/Phoenix", UtcOffset = "-07:00" },
                new TimeZoneEntry { Windows = "Mountain Standard Time (Mexico)", Olson = "America/Chihuahua", UtcOffset = "-07:00" },
                new TimeZoneEntry { Windows = "Mountain Standard Time", Olson = "America/Denver", UtcOffset = "-07:00" },
                new TimeZoneEntry { Windows = "Central America Standard Time", Olson = "America/Guatemala", UtcOffset = "-06:00" },
                new TimeZoneEntry { Windows = "Central Standard Time", Olson = "America/Chicago", UtcOffset = "-06:00" },
                new TimeZoneEntry { Windows = "Central Standard Time (Mexico)", Olson = "America/Mexico_City", UtcOffset = "-06:00" },
                new TimeZoneEntry { Windows = "Canada Central Standard Time", Olson = "America/Regina", UtcOffset = "-06:00" },
                new TimeZoneEntry { Windows = "SA Pacific Standard Time", Olson = "America/Bogota", UtcOffset = "-05:00" },
                new TimeZoneEntry { Windows = "Eastern Standard Time (Mexico)", Olson = "America/Cancun", UtcOffset = "-05:00" },
                new TimeZoneEntry { Windows = "Eastern Standard Time", Olson = "America/New_York", UtcOffset = "-05:00" },
                new TimeZoneEntry { Windows = "US Eastern Standard Time", Olson = "America/Indianapolis", UtcOffset = "-05:00" },
                new TimeZoneEntry { Windows = "Venezuela Standard Time", Olson = "America/Caracas", UtcOffset = "-04:30" },
                new TimeZoneEntry { Windows = "Paraguay Standard Time", Olson = "America/Asuncion", UtcOffset = "-04:00" },
                new TimeZoneEntry { Windows = "Atlantic Standard Time", Olson = "America/Halifax", UtcOffset = "-04:00" },
                new TimeZoneEntry { Windows = "Central Brazilian Standard Time", Olson = "America/Cuiaba", UtcOffset = "-04:00" },
                new TimeZoneEntry { Windows = "SA Western Standard Time", Olson = "America/La_Paz", UtcOffset = "-04:00" },
                new TimeZoneEntry { Windows = "Newfoundland Standard Time", Olson = "America/St_Johns", UtcOffset = "-03:30" },
                new TimeZoneEntry { Windows = "E. South America Standard Time", Olson = "America/Sao_Paulo", UtcOffset = "-03:00" },
                new TimeZoneEntry { Windows = "SA Eastern Standard Time", Olson = "America/Cayenne", UtcOffset = "-03:00" },
                new TimeZoneEntry { Windows = "Argentina Standard Time", Olson = "America/Buenos_Aires", UtcOffset = "-03:00" },
                new TimeZoneEntry { Windows = "Greenland Standard Time", Olson = "America/Godthab", UtcOffset = "-03:00" },
                new TimeZoneEntry { Windows = "Montevideo Standard Time", Olson = "America/Montevideo", UtcOffset = "-03:00" },
                new TimeZoneEntry { Windows = "Bahia Standard Time", Olson = "America/Bahia", UtcOffset = "-03:00" },
                new TimeZoneEntry { Windows = "Pacific SA Standard Time", Olson = "America/Santiago", UtcOffset = "-03:00" },
                new TimeZoneEntry { Windows = "UTC-02", Olson = "Etc/GMT+2", UtcOffset = "-02:00" },
                new TimeZoneEntry { Windows = "Azores Standard Time", Olson = "Atlantic/Azores", UtcOffset = "-01:00" },
                new TimeZoneEntry { Windows = "Cape Verde Standard Time", Olson = "Atlantic/Cape_Verde", UtcOffset = "-01:00" },
                new TimeZoneEntry { Windows = "Morocco Standard Time", Olson = "Africa/Casablanca", UtcOffset = "00:00" },
                new TimeZoneEntry { Windows = "UTC", Olson = "Etc/GMT", UtcOffset = "00:00" },
                new TimeZoneEntry { Windows = "GMT Standard Time", Olson = "Europe/London", UtcOffset = "00:00" },
                new TimeZoneEntry { Windows = "Greenwich Standard Time", Olson = "Atlantic/Reykjavik", UtcOffset = "00:00" },
                new TimeZoneEntry { Windows = "W. Europe Standard Time", Olson = "Europe/Berlin", UtcOffset = "+01:00" },
                new TimeZoneEntry { Windows = "Central Europe Standard Time", Olson = "Europe/Budapest", UtcOffset = "+01:00" },
                new TimeZoneEntry { Windows = "Romance Standard Time", Olson = "Europe/Paris", UtcOffset = "+01:00" },
                new TimeZoneEntry { Windows = "Central European Standard Time", Olson = "Europe/Warsaw", UtcOffset = "+01:00" },
                new TimeZoneEntry { Windows = "W. Central Africa Standard Time", Olson = "Africa/Lagos", UtcOffset = "+01:00" },
                new TimeZoneEntry { Windows = "Namibia Standard Time", Olson = "Africa/Windhoek", UtcOffset = "+01:00" },
                new TimeZoneEntry { Windows = "Jordan Standard Time", Olson = "Asia/Amman", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "GTB Standard Time", Olson = "Europe/Bucharest", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "Middle East Standard Time", Olson = "Asia/Beirut", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "Egypt Standard Time", Olson = "Africa/Cairo", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "Syria Standard Time", Olson = "Asia/Damascus", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "South Africa Standard Time", Olson = "Africa/Johannesburg", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "FLE Standard Time", Olson = "Europe/Kiev", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "Turkey Standard Time", Olson = "Europe/Istanbul", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "Israel Standard Time", Olson = "Asia/Jerusalem", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "Kaliningrad Standard Time", Olson = "Europe/Kaliningrad", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "Libya Standard Time", Olson = "Africa/Tripoli", UtcOffset = "+02:00" },
                new TimeZoneEntry { Windows = "Russian Standard Time", Olson = "Europe/Moscow", UtcOffset = "+03:00" },
                new TimeZoneEntry { Windows = "Arabic Standard Time", Olson = "Asia/Baghdad", UtcOffset = "+03:00" },
                new TimeZoneEntry { Windows = "Arab Standard Time", Olson = "Asia/Riyadh", UtcOffset = "+03:00" },
                new TimeZoneEntry { Windows = "Belarus Standard Time", Olson = "Europe/Minsk", UtcOffset = "+03:00" },
                new TimeZoneEntry { Windows = "E. Africa Standard Time", Olson = "Africa/Nairobi", UtcOffset = "+03:00" },
                new TimeZoneEntry { Windows = "Iran Standard Time", Olson = "Asia/Tehran", UtcOffset = "+03:30" },
                new TimeZoneEntry { Windows = "Arabian Standard Time", Olson = "Asia/Dubai", UtcOffset = "+04:00" },
                new TimeZoneEntry { Windows = "Azerbaijan Standard Time", Olson = "Asia/Baku", UtcOffset = "+04:00" },
                new TimeZoneEntry { Windows = "Russia Time Zone 3", Olson = "Europe/Samara", UtcOffset = "+04:00" },
                new TimeZoneEntry { Windows = "Mauritius Standard Time", Olson = "Indian/Mauritius", UtcOffset = "+04:00" },
                new TimeZoneEntry { Windows = "Georgian Standard Time", Olson = "Asia/Tbilisi", UtcOffset = "+04:00" },
                new TimeZoneEntry { Windows = "Caucasus Standard Time", Olson = "Asia/Yerevan", UtcOffset = "+04:00" },
                new TimeZoneEntry { Windows = "Afghanistan Standard Time", Olson = "Asia/Kabul", UtcOffset = "+04:30" },
                new TimeZoneEntry { Windows = "West Asia Standard Time", Olson = "Asia/Tashkent", UtcOffset = "+05:00" },
                new TimeZoneEntry { Windows = "Ekaterinburg Standard Time", Olson = "Asia/Yekaterinburg", UtcOffset = "+05:00" },
                new TimeZoneEntry { Windows = "Pakistan Standard Time", Olson = "Asia/Karachi", UtcOffset = "+05:00" },
                new TimeZoneEntry { Windows = "India Standard Time", Olson = "Asia/Calcutta", UtcOffset = "+05:30" },
                new TimeZoneEntry { Windows = "Sri Lanka Standard Time", Olson = "Asia/Colombo", UtcOffset = "+05:30" },
                new TimeZoneEntry { Windows = "Nepal Standard Time", Olson = "Asia/Katmandu", UtcOffset = "+05:45" },
                new TimeZoneEntry { Windows = "Central Asia Standard Time", Olson = "Asia/Almaty", UtcOffset = "+06:00" },
                new TimeZoneEntry { Windows = "Bangladesh Standard Time", Olson = "Asia/Dhaka", UtcOffset = "+06:00" },
                new TimeZoneEntry { Windows = "N. Central Asia Standard Time", Olson = "Asia/Novosibirsk", UtcOffset = "+06:00" },
                new TimeZoneEntry { Windows = "Myanmar Standard Time", Olson = "Asia/Rangoon", UtcOffset = "+06:30" },
                new TimeZoneEntry { Windows = "SE Asia Standard Time", Olson = "Asia/Bangkok", UtcOffset = "+07:00" },
                new TimeZoneEntry { Windows = "North Asia Standard Time", Olson = "Asia/Krasnoyarsk", UtcOffset = "+07:00" },
                new TimeZoneEntry { Windows = "China Standard Time", Olson = "Asia/Shanghai", UtcOffset = "+08:00" },
                new TimeZoneEntry { Windows = "North Asia East Standard Time", Olson = "Asia/Irkutsk", UtcOffset = "+08:00" },
                new TimeZoneEntry { Windows = "Singapore Standard Time", Olson = "Asia/Singapore", UtcOffset = "+08:00" },
                new TimeZoneEntry { Windows = "W. Australia Standard Time", Olson = "Australia/Perth", UtcOffset = "+08:00" },
                new TimeZoneEntry { Windows = "Taipei Standard Time", Olson = "Asia/Taipei", UtcOffset = "+08:00" },
                new TimeZoneEntry { Windows = "Ulaanbaatar Standard Time", Olson = "Asia/Ulaanbaatar", UtcOffset = "+08:00" },
                new TimeZoneEntry { Windows = "Tokyo Standard Time", Olson = "Asia/Tokyo", UtcOffset = "+09:00" },
                new TimeZoneEntry { Windows = "Korea Standard Time", Olson = "Asia/Seoul", UtcOffset = "+09:00" },
                new TimeZoneEntry { Windows = "Yakutsk Standard Time", Olson = "Asia/Yakutsk", UtcOffset = "+09:00" },
                new TimeZoneEntry { Windows = "Cen. Australia Standard Time", Olson = "Australia/Adelaide", UtcOffset = "+09:30" },
                new TimeZoneEntry { Windows = "AUS Central Standard Time", Olson = "Australia/Darwin", UtcOffset = "+09:30" },
                new TimeZoneEntry { Windows = "E. Australia Standard Time", Olson = "Australia/Brisbane", UtcOffset = "+10:00" },
                new TimeZoneEntry { Windows = "AUS Eastern Standard Time", Olson = "Australia/Sydney", UtcOffset = "+10:00" },
                new TimeZoneEntry { Windows = "West Pacific Standard Time", Olson = "Pacific/Port_Moresby", UtcOffset = "+10:00" },
                new TimeZoneEntry { Windows = "Tasmania Standard Time", Olson = "Australia/Hobart", UtcOffset = "+10:00" },
                new TimeZoneEntry { Windows = "Magadan Standard Time", Olson = "Asia/Magadan", UtcOffset = "+10:00" },
                new TimeZoneEntry { Windows = "Vladivostok Standard Time", Olson = "Asia/Vladivostok", UtcOffset = "+10:00" },
                new TimeZoneEntry { Windows = "Russia Time Zone 10", Olson = "Asia/Srednekolymsk", UtcOffset = "+11:00" },
                new TimeZoneEntry { Windows = "Central Pacific Standard Time", Olson = "Pacific/Guadalcanal", UtcOffset = "+11:00" },
                new TimeZoneEntry { Windows = "Russia Time Zone 11", Olson = "Asia/Kamchatka", UtcOffset = "+12:00" },
                new TimeZoneEntry { Windows = "New Zealand Standard Time", Olson = "Pacific/Auckland", UtcOffset = "+12:00" },
                new TimeZoneEntry { Windows = "UTC+12", Olson = "Etc/GMT-12", UtcOffset = "+12:00" },
                new TimeZoneEntry { Windows = "Fiji Standard Time", Olson = "Pacific/Fiji", UtcOffset = "+12:00" },
                new TimeZoneEntry { Windows = "Tonga Standard Time", Olson = "Pacific/Tongatapu", UtcOffset = "+13:00" },
                new TimeZoneEntry { Windows = "Samoa Standard Time", Olson = "Pacific/Apia", UtcOffset = "+13:00" },
                new TimeZoneEntry { Windows = "Line Islands Standard Time", Olson = "Pacific/Kiritimati", UtcOffset = "+14:00" }
            };
        }
    }

}
