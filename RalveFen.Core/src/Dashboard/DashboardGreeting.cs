/*
 * Builds the dashboard greeting, whose closing sentence depends on the current hour in Warsaw
 * rather than the server's own zone.
 */
using System;

namespace RalveFen.Core.Dashboard
{
    public static class DashboardGreeting
    {
        static readonly TimeZoneInfo Warsaw = TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");

        public static string At(DateTimeOffset now)
        {
            var warsaw = TimeZoneInfo.ConvertTime(now, Warsaw);
            // Evening runs from 18:00 through 04:59 Warsaw time; for example, 20:00 UTC in summer
            // is 22:00 in Warsaw, so the evening text is used.
            return "Witaj, kapitanie. " + (warsaw.Hour >= 18 || warsaw.Hour < 5
                ? "Miłego wieczoru."
                : "Miłego dnia.");
        }
    }
}
