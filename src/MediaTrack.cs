using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace UsabilityStudio
{
    /// <summary>
    /// A media element that only code drives: it opens, plays, pauses and stops when told to.
    /// It lets its file go when the window that holds it is closing, so that the window's Closed
    /// handler can rename that file.
    /// </summary>
    public class MediaTrack : MediaElement
    {
        public MediaTrack()
        {
            LoadedBehavior = MediaState.Manual;
            UnloadedBehavior = MediaState.Manual;
            Loaded += new RoutedEventHandler(OnTrackLoaded);
        }

        private void OnTrackLoaded(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (null != window)
                window.Closing += new CancelEventHandler(OnWindowClosing);
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            Close();
        }
    }
}
