/*
 * Maps a boolean to the localized on or off status text for binding, and maps that text back
 * again.
 */
using System;
using System.Windows.Data;
using Intel.DigitalFenceUI.Properties;

namespace Intel.DigitalFenceUI
{
    class BoolToStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            string result = Resources.StatusOff;

            if ((bool)value)
            {
                result = Resources.StatusOn;
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            bool result = false;

            // Only an exact match with the on text gives true; the off text or any other string
            // gives false, and a null value throws.
            if (((string)value).Equals(Resources.StatusOn))
            {
                result = true;
            }

            return result;
        }
    }
}
