using static Valnovan.Authentication;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace Valnovan.Gui
{
    /// <summary>
    /// Converts an Authentication.Device class to a friendly display name for it, suitable for using as
    /// an option into a combo box of devices This functions similar to device.ToString(), but exposes it to a
    /// binding since we don't know the intended binding or how to call an alternative function besides ToString().
    /// </summary>
    [ValueConversion(typeof(Authentication.Device), typeof(string))]
    internal class DeviceToNameConverter : IValueConverter
    {
        /// <summary>
        /// Unused by Convert.
        /// </summary>
        private Regex phoneEndingParser = new Regex(@"(.*)(-\d\d\d\d)");
        private Regex phoneHidingParser = new Regex(@"\d");

        /// <summary>
        /// Uses the full name, then the short name, then "Unnamed device" plus the id; blank-only
        /// names count as missing. The all-tokens placeholder shows as Token. Anything that is not
        /// a Device, null included, throws.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Authentication.Device device = value as Authentication.Device;
            string result = null;

            if ( device != null )
            {
                result = device.displayNameFull;
                if ( String.IsNullOrWhiteSpace(result) == true )
                {
                    if (String.IsNullOrWhiteSpace(device.displayNameShort) == false)
                    {
                        result = device.displayNameShort;
                    }
                }

                if (String.IsNullOrWhiteSpace(result) == true)
                {
                    result = String.Format("Unnamed device {0}", device.deviceID);
                }

                return result;
            }
            else
            {
                throw new ArgumentException("Only supports Authentication.Device to string conversions", "value");
            }
        }

        /// <summary>
        /// One-way converter; a binding that tries to write back fails.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
