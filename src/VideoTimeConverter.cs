namespace UsabilityStudio
{
    using System;
    using UsabilityStudio.Classes;

    public class VideoTimeConverter : System.Windows.Data.IValueConverter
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
            // Shows a TimeSpan as hh:mm:ss; days are dropped, so 25 hours shows as 01.
            TimeSpan span = (TimeSpan)value;
            string s = 9 < span.Hours ? span.Hours.ToString() : "0" + span.Hours.ToString();
            s = s + (":");
            s = s + (9 < span.Minutes ? span.Minutes.ToString() : "0" + span.Minutes.ToString());
            s = s + (":");
            s = s + (9 < span.Seconds ? span.Seconds.ToString() : "0" + span.Seconds.ToString());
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
            // Takes milliseconds as a double, such as a slider position, and truncates the
            // fraction: 1500.9 gives 1.5 s.
            double t = (double)value;
            int ms = (int)t;
            TimeSpan span = TimeSpan.FromMilliseconds(ms);
            return span;
        }

        #endregion
    }
}
