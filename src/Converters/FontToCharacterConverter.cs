/*
 * Converter that picks one of two characters depending on which configured font a FontFamily
 * names. It compares the first family name with MainFont, then with FallbackFont. If both names
 * are equal, MainCharacter wins. Any other font throws ArgumentException.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace XNDashboard.Converters
{
    class FontToCharacterConverter : IValueConverter
    {
        public char MainCharacter { get; set; }
        public char FallbackCharacter { get; set; }

        public string MainFont { get; set; }
        public string FallbackFont { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value throws NullReferenceException here, and First() throws if FamilyNames
            // is empty.
            var fontFamily = ((FontFamily)value).FamilyNames.Values.First();

            if (fontFamily == MainFont)
            {
                return MainCharacter;
            }

            if (fontFamily == FallbackFont)
            {
                return FallbackCharacter;
            }

            throw new ArgumentException("Font not recognized.");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
