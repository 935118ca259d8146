/*
 * Turns 802.11 authentication algorithm values into display labels for WPF data binding, either
 * one value or a whole list of them. The constructor fills a lookup table once per converter
 * instance. Convert picks the single-value or list path by the exact runtime type of the bound
 * value, and both paths read that table. Binding back to the source is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using Intel.DigitalFence;

namespace Intel.DigitalFenceUI
{
    class AuthenticationTypesConverter : IValueConverter
    {
        /// <summary>
        /// Lookup from algorithm to label; it is filled only in the constructor and read by both
        /// ConvertValues overloads.
        /// </summary>
        Dictionary<Dot11AuthenticationAlgorithm, string> authenticationTypes;

        public AuthenticationTypesConverter()
        {
            authenticationTypes = new Dictionary<Dot11AuthenticationAlgorithm, string>();
            authenticationTypes.Add (Dot11AuthenticationAlgorithm.InvalidAuthenticationAlgorithm, "Invalid");
            authenticationTypes.Add(Dot11AuthenticationAlgorithm.AuthenticationAlgorithmOpen, "Open");
            authenticationTypes.Add(Dot11AuthenticationAlgorithm.AuthenticationAlgorithmShared, "Shared key");
            authenticationTypes.Add(Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA, "WPA");
            authenticationTypes.Add(Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPAPSK, "WPA-Personal");
            authenticationTypes.Add(Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPANone, "Not supported");
            authenticationTypes.Add(Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2, "WPA2-Enterprise");
            authenticationTypes.Add(Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2PSK, "WPA2-Personal");
        }

        /// <summary>
        /// The type checks compare exact runtime types, so only a
        /// List&lt;Dot11AuthenticationAlgorithm&gt; itself or a boxed enum value is converted;
        /// anything else, such as an array of algorithms, is returned unchanged. A null value
        /// throws at GetType.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.GetType() == typeof(List<Dot11AuthenticationAlgorithm>))
            {
                return ConvertValues(authenticationTypes, ((List<Dot11AuthenticationAlgorithm>)value));
            }
            else if (value.GetType() == typeof(Dot11AuthenticationAlgorithm))
            {
                return ConvertValues(authenticationTypes, ((Dot11AuthenticationAlgorithm)value));
            }
            else
            {
                return value;
            }
        }

        private object ConvertValues(Dictionary<Dot11AuthenticationAlgorithm, string> authenticationTypes, List<Dot11AuthenticationAlgorithm> values)
        {
            List<string> convertedValues = new List<string>();

            foreach (Dot11AuthenticationAlgorithm item in values)
            {
                // An algorithm that the constructor did not add throws KeyNotFoundException here,
                // which ends the whole conversion.
                convertedValues.Add(authenticationTypes[item]);
            }

            return convertedValues;
        }

        private object ConvertValues(Dictionary<Dot11AuthenticationAlgorithm, string> authenticationTypes, Dot11AuthenticationAlgorithm value)
        {
            return authenticationTypes[value];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
