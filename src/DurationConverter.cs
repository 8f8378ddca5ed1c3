namespace UsabilityStudio
{
    using System;
    using UsabilityStudio.Classes;

    public class DurationConverter : System.Windows.Data.IValueConverter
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
            // Value must be a boxed int of milliseconds; any other type throws
            // InvalidCastException.
            int duration = (int)value;
            TimeSpan time = TimeSpan.FromMilliseconds(duration);
            // Hours wraps at days, so 90,061,000 ms (1 day 1:01:01) shows as 01:01:01.
            string s = 9 < time.Hours ? time.Hours.ToString() : "0" + time.Hours.ToString();
            s += ":";
            s += 9 < time.Minutes ? time.Minutes.ToString() : "0" + time.Minutes.ToString();
            s += ":";
            s += 9 < time.Seconds ? time.Seconds.ToString() : "0" + time.Seconds.ToString();
            return s;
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
            // One-way binding only; returning null means nothing is written back.
            return null;
        }

        #endregion
    }
}
