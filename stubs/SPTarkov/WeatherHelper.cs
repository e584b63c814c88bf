// Stand-in for the game server's raid weather helper (SPTarkov.Server.Core.Helpers.InRaid).
using System;
using System.Runtime.CompilerServices;
using SPTarkov.Server.Core.Models.Enums;

namespace SPTarkov.Server.Core.Helpers.InRaid
{
    public partial class WeatherHelper
    {
        private readonly Func<DateTime> _now;

        public WeatherHelper() : this(() => DateTime.Now) { }

        public WeatherHelper(Func<DateTime> now)
        {
            _now = now;
        }

        /// <summary>
        /// Whether the raid starts at night by the server clock: CURR is the clock's hour, PAST the
        /// hour twelve hours away; night is from 22:00 to before 05:00. The map plays no part here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsNightTime(DateTimeEnum timeVariant, string mapLocation)
        {
            int hour = _now().Hour;
            if (timeVariant == DateTimeEnum.PAST)
                hour = (hour + 12) % 24;
            return hour >= 22 || hour < 5;
        }
    }
}
