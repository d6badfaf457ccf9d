/*
 * Turns a bound enum value into display text by passing it to a shared description helper;
 * converting back always gives an empty string, so the converter only suits one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Shared.Helpers;

namespace Dravolix.ModuleTestTool.View.Converters
{
    public class EnumDescriptionConverter: IValueConverter
    {
        public object Convert(object value,
            System.Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // A bound value that is not an enum throws InvalidCastException here.
            var myEnum = (Enum)value;

            return GetEnumDescription(myEnum);
        }

        public object ConvertBack(object value,
            System.Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }

        private static string GetEnumDescription(Enum enumObj)
        {
            return EnumHelperStatic.GetEnumDescription(enumObj);
        }
    }
}
