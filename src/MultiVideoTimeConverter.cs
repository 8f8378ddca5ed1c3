namespace UsabilityStudio
{
    using System;
    using UsabilityStudio.Classes;

    public class MultiVideoTimeConverter : System.Windows.Data.IMultiValueConverter
    {
        #region Methods

        /// <summary>
        /// The Convert.
        /// </summary>
        /// <param name="value">The value<see cref="object[]"/>.</param>
        /// <param name="targetType">The targetType<see cref="Type"/>.</param>
        /// <param name="parameter">The parameter<see cref="object"/>.</param>
        /// <param name="culture">The culture<see cref="System.Globalization.CultureInfo"/>.</param>
        /// <returns>The <see cref="object"/>.</returns>
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Needs exactly three TimeSpan values; fewer, or other types, throw.
            TimeSpan t1 = (TimeSpan)value[0];
            TimeSpan t2 = (TimeSpan)value[1];
            TimeSpan t3 = (TimeSpan)value[2];
            // Takes the smaller of the first two, then the smaller of that and the third: for 5 s,
            // 3 s, 4 s the result is 3000 ms.
            TimeSpan lowest = t1 > t2 ? t2 : t1;
            lowest = lowest > t3 ? t3 : lowest;
            return lowest.TotalMilliseconds;
        }

        /// <summary>
        /// The ConvertBack.
        /// </summary>
        /// <param name="value">The value<see cref="Object"/>.</param>
        /// <param name="targetType">The targetType<see cref="Type[]"/>.</param>
        /// <param name="parameter">The parameter<see cref="Object"/>.</param>
        /// <param name="culture">The culture<see cref="System.Globalization.CultureInfo"/>.</param>
        /// <returns>The <see cref="object[]"/>.</returns>
        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double t = (double)value;
            int ms = (int)t;
            // Writes the same truncated millisecond value back to all three sources.
            TimeSpan[] Times = new TimeSpan[3];
            Times[0] = TimeSpan.FromMilliseconds(ms);
            Times[1] = TimeSpan.FromMilliseconds(ms);
            Times[2] = TimeSpan.FromMilliseconds(ms);
            object[] returns = new object[3];
            returns[0] = Times[0];
            returns[1] = Times[1];
            returns[2] = Times[2];
            return returns;
        }

        #endregion
    }
}
