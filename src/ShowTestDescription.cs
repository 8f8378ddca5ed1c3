namespace UsabilityStudio
{
    using System;
    using System.Windows;
    using UsabilityStudio.Classes;

    /// <summary>
    /// Shows a session's description area only when the description has non-blank text.
    /// </summary>
    public class ShowTestDescription : System.Windows.Data.IValueConverter
    {
        #region Methods

        /// <summary>
        /// The Convert.
        /// </summary>
        /// <param name="value">The value<see cref="Object"/>.</param>
        /// <param name="targetType">The targetType<see cref="Type"/>.</param>
        /// <param name="parameter">The parameter<see cref="Object"/>.</param>
        /// <param name="culture">The culture<see cref="System.Globalization.CultureInfo"/>.</param>
        /// <returns>The <see cref="Object"/>.</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a Session throws here, while null reaches the check below and
            // collapses.
            Session item = (Session)value;
            if (null == item)
                return Visibility.Collapsed;
            string description = item.Description;
            // Whitespace-only text counts as empty, so "  " collapses.
            if (null == description || "" == description.Trim())
            {
                return Visibility.Collapsed;
            }
            else
                return Visibility.Visible;
        }

        /// <summary>
        /// The ConvertBack.
        /// </summary>
        /// <param name="value">The value<see cref="Object"/>.</param>
        /// <param name="targetType">The targetType<see cref="Type"/>.</param>
        /// <param name="parameter">The parameter<see cref="Object"/>.</param>
        /// <param name="culture">The culture<see cref="System.Globalization.CultureInfo"/>.</param>
        /// <returns>The <see cref="Object"/>.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
