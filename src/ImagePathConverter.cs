namespace UsabilityStudio
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Windows.Data;
    using System.Windows.Media.Imaging;


    public class ImagePathConverter : IValueConverter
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
            // A non-string value throws; null or empty falls back to the NoPreview image next to
            // the entry assembly.
            String path = (string)value;
            if (null == path || "" == path)
            {
                // CodeBase is a file URI; UriBuilder plus unescaping turns it into a local path
                // with spaces restored.
                string codeBase = Assembly.GetEntryAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string assemblyPath = Uri.UnescapeDataString(uri.Path);
                path = Path.GetDirectoryName(assemblyPath) + "\\Resources\\NoPreview.png";
            }
            // If the file is missing, including the fallback, the result is null and no image
            // shows.
            if (!File.Exists(path))
                return null;
            //Load Image
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
            // OnLoad reads the whole file during EndInit and releases it, so the file can be
            // replaced or deleted afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // IgnoreImageCache forces a new read, so an image rewritten at the same path shows its
            // new content.
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            return image;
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
            return null;
        }
    }
}
