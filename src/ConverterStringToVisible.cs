namespace UsabilityStudio
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using UsabilityStudio.Classes;

    /// <summary>
    /// Turns a string into Visible when it has non-whitespace text, and Collapsed for null, empty
    /// or blank.
    /// </summary>
    public class ConverterStringToVisible : System.Windows.Data.IValueConverter
    {
        #region Methods

        /// <summary>
        /// The Convert.
        /// </summary>
        /// <param name="value">The value<see cref="object"/>.</param>
        /// <param name="targetType">The targetType<see cref="Type"/>.</param>
        /// <param name="parameter">The parameter<see cref="object"/>.</param>
        /// <param name="culture">The culture<see cref="CultureInfo"/>.</param>
        /// <returns>The <see cref="object"/>.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value throws InvalidCastException; bind only string properties.
            string description = (string)value;

            if (null == description)
            {
                return Visibility.Collapsed;
            }
            else
            {
                // Trim means a description of only spaces or newlines is also hidden.
                if ("" == description.Trim())
                    return Visibility.Collapsed;
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        #endregion

        /// <summary>
        /// The ConvertBack.
        /// </summary>
        /// <param name="value">The value<see cref="object"/>.</param>
        /// <param name="targetType">The targetType<see cref="Type"/>.</param>
        /// <param name="parameter">The parameter<see cref="object"/>.</param>
        /// <param name="culture">The culture<see cref="CultureInfo"/>.</param>
        /// <returns>The <see cref="object"/>.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
