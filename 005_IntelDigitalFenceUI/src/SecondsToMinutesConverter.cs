/*
 * Formats a whole number of seconds as localized minutes-and-seconds text for display; converting
 * back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using Intel.DigitalFenceUI.Properties;

namespace Intel.DigitalFenceUI
{
    class SecondsToMinutesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a boxed int; other types throw on the cast.
            int sleepDuration = (int)value;
            int minutes = Math.Abs(sleepDuration / 60);
            int seconds = sleepDuration - (minutes * 60);

            string minutesString = string.Format(Resources.TimeMinutes, minutes);
            if (minutes == 1)
            {
                minutesString = string.Format(Resources.TimeMinute, minutes);
            }

            string secondsString = string.Format(Resources.TimeSeconds, seconds);
            if (seconds == 1)
            {
                secondsString = string.Format(Resources.TimeSecond, seconds);
            }

            // For example, 125 gives 2 minutes and 5 seconds, joined by a comma. 60 gives the
            // minute text alone, and 45 or 0 give only the seconds text. Singular forms are used
            // when a part equals 1.
            string duration = secondsString;
            if (minutes > 0)
            {
                duration = minutesString;
                if (seconds > 0)
                {
                    duration += ", " + secondsString;
                }
            }

            return duration;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
