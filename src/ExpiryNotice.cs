/*
 * Works out the whole days left until a licence expires, rounded up and never negative, and
 * decides when an expiry reminder is due.
 */
using System;

namespace NumCube
{
    internal static class ExpiryNotice
    {
        internal static int Days(DateTime expiry, DateTime now)
        {
            return (int)Math.Max(0, Math.Ceiling((expiry - now).TotalDays));
        }

        internal static bool ShouldRemind(DateTime expiry, DateTime now, string key, string previous)
        {
            return expiry > now && expiry - now <= TimeSpan.FromDays(3) && key != previous;
        }
    }
}
