using System;
using System.Globalization;
using System.Windows.Data;

namespace Dravolix.ModuleTestTool.View.Converters
{
    /// <inheritdoc />
    /// <summary>
    /// Converts a radio button's parameter check as a target state
    /// </summary>
    public class EnumBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing or non-string parameter, a null value, or a value that is not a defined
            // member all produce UnsetValue, so the binding falls back instead of failing.
            if (!(parameter is string enumString))
            {
                return System.Windows.DependencyProperty.UnsetValue;
            }

            if (value == null)
            {
                return System.Windows.DependencyProperty.UnsetValue;
            }

            if (!Enum.IsDefined(value.GetType(), value))
            {
                return System.Windows.DependencyProperty.UnsetValue;
            }

            // Enum.Parse throws if the parameter does not name a member of the value's enum type.
            var enumValue = Enum.Parse(value.GetType(), enumString);

            // True only for the radio button whose parameter matches the current value.
            return enumValue.Equals(value);
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var enumString = parameter as string;
            // Converting back also runs when a radio button is unchecked; that writes nothing, so
            // only the checked button sets its enum value.
            if (false.Equals(value))
            {
                return Binding.DoNothing;
            }

            return enumString == null ? System.Windows.DependencyProperty.UnsetValue : Enum.Parse(targetType, enumString);
        }
    }
}
