/*
 * Multi-value converter that formats an optional double reading as a fixed-width string. The
 * reading mode sets the base width and the resolution sets the decimal count. The first three
 * bound values must be the reading, the EReadingMode and the EResolution, in that order. If any of
 * them is unset, it returns an empty string.
 */
using Cybevel.Hardware.Devices.Power;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace XNDashboard.Converters
{
    class CurrentValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values[0] == DependencyProperty.UnsetValue || values[1] == DependencyProperty.UnsetValue || values[2] == DependencyProperty.UnsetValue)
                return string.Empty;

            // values[0] must be a boxed double or null; any other type makes this cast throw.
            double? value = (double?)values[0];
            
            var readingMode = (EReadingMode)values[1];

            var resolution = (EResolution)values[2];

            int numChars;
            // Non-dBm modes get one extra character of width.
            if (readingMode == EReadingMode.dBm)
                numChars = 3;
            else
                numChars = 4;

            int numDecimals = 0;
            // Any resolution not listed keeps the base width and zero decimals. For example, a
            // non-dBm mode with Digits4 gives "{0,7:F3}".
            switch (resolution)
            {
                case EResolution.Digits2:
                    numChars += 1;
                    numDecimals = 1;
                    break;
                case EResolution.Digits3:
                    numChars += 2;
                    numDecimals = 2;
                    break;
                case EResolution.Digits4:
                    numChars += 3;
                    numDecimals = 3;
                    break;
            }

            // For example, dBm with Digits3 gives "{0,5:F2}", so -3.456 shows as "-3.46".
            var format = "{0," + numChars + ":F" + numDecimals + "}";

            // A missing reading shows "--", right-aligned in the same width so the layout does not
            // shift; F has no effect on a string argument.
            if (value is null)
                return string.Format(format, "--");

            return string.Format(format, value);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
