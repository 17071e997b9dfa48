/*
 * WPF converter that turns a bool into one of two cached brushes. Setting TrueColor or FalseColor
 * rebuilds the matching SolidColorBrush, so Convert does no allocation. A color that was never set
 * leaves its brush null, and Convert then returns null for that case. ConvertBack is not supported
 * and throws.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace XNDashboard.Converters
{
    class BooleanToBrushConverter : IValueConverter
    {
        private Brush trueBrush;
        private Brush falseBrush;

        private Color trueColor;
        private Color falseColor;

        public Color FalseColor
        {
            get
            {
                return falseColor;
            }
            set
            {
                falseColor = value;
                falseBrush = new SolidColorBrush(falseColor);
            }
        }

        public Color TrueColor
        {
            get
            {
                return trueColor;
            }
            set
            {
                trueColor = value;
                trueBrush = new SolidColorBrush(trueColor);
            }
        }

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws on a null or a non-bool value.
            if ((bool)value)
            {
                return trueBrush;
            }
            return falseBrush;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
