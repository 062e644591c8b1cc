using System;
using System.Security.Permissions;

namespace Obrotro.Fenvavel.DorraZo
{
    ///<summary>
    /// Utility routines which determine working and nonworking hours
    ///</summary>
    public static class TimeZoneUtils
    {
        ///<summary>
        /// Retrieves the local day of week and hour of a machine, given a UTC time
        /// and the system timezone ID of the machine.
        ///</summary>
        ///<param name="timeZoneId">System timezone ID of the machine</param>
        ///<param name="time">The UTC time to convert</param>
        ///<param name="day">Out parameter filled in with the day of week of the machine</param>
        ///<param name="hour">Out parameter filled in with the hour of the day</param>
        public static void GetDayAndHour(String timeZoneId, DateTime time, out int day, out int hour)
        {
            // Throws TimeZoneNotFoundException for an unknown ID and ArgumentNullException for
            // null.
            TimeZoneInfo timeZoneInfo = System.TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            // ConvertTimeFromUtc throws if time is of kind Local; Unspecified is treated as UTC.
            DateTime localTime = System.TimeZoneInfo.ConvertTimeFromUtc(time, timeZoneInfo);
            // Day follows DayOfWeek, so Sunday is 0 and Saturday is 6.
            day = (int)localTime.DayOfWeek;
            hour = localTime.Hour;
        }
    }
}
