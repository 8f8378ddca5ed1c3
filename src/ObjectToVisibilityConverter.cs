namespace UsabilityStudio
{
    using System;
    using UsabilityStudio.Classes;

    public class ObjectToVisibilityConverter : System.Windows.Data.IValueConverter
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
            // Despite the name, this returns a bool rather than a Visibility: true for any
            // non-null value.
            if (null == value)
                return false;
            return true;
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
