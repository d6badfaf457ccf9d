using System;
using System.Globalization;
using System.Windows.Data;

namespace Dravolix.ModuleTestTool.View.Converters
{
    /// <summary>
    /// Class TestSequenceDefaultNameConverter converts a testsequence name between so that
    /// display names differ from backing file names.  Works around a limitation in windows
    /// security policies which will manifest as a MemberAccessException due to reflection
    /// issues when an attempt is made to compare the backing filename of the default
    /// test sequence file.
    /// </summary>
    /// <seealso cref="System.Windows.Data.IValueConverter" />
    public class TestSequenceDefaultNameConverter : IValueConverter
    {
        /// <summary>
        /// The converted default name.
        /// </summary>
        private const string ConvertedDefaultName = "Default";

        /// <summary>
        /// The unconverted default name.
        /// </summary>
        private const string UnconvertedDefaultName = "sequence";

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns <see langword="null" />, the valid <see langword="null" />
        /// value is used.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, empty or whitespace values pass through unchanged, so an unnamed sequence is
            // never shown as the default.
            var sValue = value?.ToString();
            if (string.IsNullOrWhiteSpace(sValue))
                return value;
            // The comparison ignores case, so "Sequence" also displays as "Default"; every other
            // name is returned as the original object.
            return string.Equals(sValue, UnconvertedDefaultName, StringComparison.InvariantCultureIgnoreCase)
                       ? ConvertedDefaultName
                       : value;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns <see langword="null" />, the valid <see langword="null" />
        /// value is used.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The inverse of Convert: "Default", ignoring case, maps back to the backing name
            // "sequence".
            var sValue = value?.ToString();
            if (string.IsNullOrWhiteSpace(sValue))
                return value;
            // A sequence actually named "Default" would therefore be saved back under the backing
            // name.
            return string.Equals(sValue, ConvertedDefaultName, StringComparison.InvariantCultureIgnoreCase)
                       ? UnconvertedDefaultName
                       : value;
        }
    }
}
