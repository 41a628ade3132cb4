using System;
using Telderia.UI.Localization;

namespace Telderia.UI.Services
{
    /// <summary>
    /// Checks the daily period in which push notifications are shown.
    /// </summary>
    public static class TimerValueFixer
    {
        /// <summary>
        /// Only the hours and minutes count, whatever the dates of the pickers. A period may pass
        /// midnight (22:00 till 07:00); a period that starts when it ends is empty and refused.
        /// </summary>
        public static bool FixTimerValues(DateTime from, DateTime till, out string error)
        {
            if (from.Hour == till.Hour && from.Minute == till.Minute)
            {
                error = Strings.Notification_Error_EmptyPeriod;
                return false;
            }
            error = null;
            return true;
        }
    }
}
