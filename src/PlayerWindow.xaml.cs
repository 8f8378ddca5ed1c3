/*
 * Plays back a recorded session through three media elements (main, camera, sound), applying every
 * play, pause, stop and seek to all three together. On load the window builds the session folder
 * path from Paths, Project and CurrentRecording, renames three files there, points the media
 * sources at the renamed files and starts playback. On close it renames those files back. When the
 * main media opens, its real length replaces the session's stored Duration; if the value changed,
 * the host window's list is refreshed and the projects are saved. The code reads Paths, Project
 * and CurrentRecording when loading and HostWindow once the media opens, so the caller sets them
 * beforehand.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UsabilityStudio.Classes;

namespace UsabilityStudio
{
    public partial class PlayerWindow : Window
    {
        /// <summary>
        /// Session whose folder is renamed on load and close and whose Duration is corrected from
        /// the media once it opens.
        /// </summary>
        private Session _CurrentRecording = null;
        public Session CurrentRecording
        {
            get { return _CurrentRecording; }
            set { _CurrentRecording = value; }
        }
        private Project _Project = null;
        public Project Project
        {
            get { return _Project; }
            set { _Project = value; }
        }
        private CodecSettings _Paths = null;
        public CodecSettings Paths
        {
            get { return _Paths; }
            set { _Paths = value; }
        }
        /// <summary>
        /// Host whose session list is refreshed and whose SaveProjects is called when the media
        /// length corrects Duration.
        /// </summary>
        public MainWindow HostWindow = null;
        /// <summary>
        /// Style dictionary loaded from a URI in the constructor; the Play button's style is
        /// swapped between two of its entries to show the play or pause state.
        /// </summary>
        System.Windows.ResourceDictionary buttonStyles = new System.Windows.ResourceDictionary();
        /// <summary>
        /// True while playback is paused or stopped; Play_Click reads it to choose between starting
        /// and pausing. It starts false until Window_Loaded sets it to true.
        /// </summary>
        bool _IsPaused = false;

        public PlayerWindow()
        {
            InitializeComponent();
            buttonStyles.Source = new Uri(DiagnosticsHelper.Decrypt("EuDvnK/f9CKA4Tq9q9l0Jr/YlH4HYQ14"), UriKind.RelativeOrAbsolute);
            // Only the main element's MediaOpened is handled, so its length alone sets Duration
            // and the slider range.
            mainMedia.MediaOpened += player_MediaOpened;
        }

        private void player_MediaOpened(object sender, RoutedEventArgs e)
        {
            // The stored Duration is compared with the real media length; only when they differ
            // is the project saved and the player restarted.
            int saveDuration = CurrentRecording.Duration;
            // NaturalDuration is taken in milliseconds and truncated to int; e.g. a length of
            // 12.3456 s gives 12345.
            CurrentRecording.Duration = (int)mainMedia.NaturalDuration.TimeSpan.TotalMilliseconds;
            if (saveDuration != _CurrentRecording.Duration)
            {
                // Stop sets _IsPaused to true, so the Play_Click below starts playback rather
                // than pausing.
                Stop_Click();
                // Refresh so the session list shows the new Duration, then save so the new value
                // is stored.
                HostWindow.ctrlSessionsList.Items.Refresh();
                HostWindow.SaveProjects();
                // Adjust Slider dimensions since its range is now set
                progressSlider.Minimum = 0.0;
                progressSlider.Maximum = CurrentRecording.Duration;
                Play_Click(); // start video as soon as it is loaded
            }
        }

        /// <summary>
        /// Pauses all three elements, gives the Play button the style for the paused state and
        /// marks the player paused; Play_Click and the Space key both use it.
        /// </summary>
        private void PlayerPause()
        {
            // Pause the video
            mainMedia.Pause();
            cameraMedia.Pause();
            soundMedia.Pause();
            // Adjust Button
            Play.Style = buttonStyles[DiagnosticsHelper.Decrypt("BNDM77QbqBmNU80z1SjkymIi+aOr5nKW")] as Style;
            _IsPaused = true;
        }

        /// <summary>
        /// Toggles playback: when paused or stopped it starts all three elements and switches the
        /// button style, otherwise it hands off to PlayerPause.
        /// </summary>
        private void Play_Click()
        {
            if (_IsPaused)
            {
                // Start the video
                mainMedia.Play();
                cameraMedia.Play();
                soundMedia.Play();
                // Adjust Button
                Play.Style = buttonStyles[DiagnosticsHelper.Decrypt("kdHDRb/VWM5sv8/I7FMy3N9rjMWYlXxy")] as Style;
                _IsPaused = false;
            }
            else
            {
                PlayerPause();
            }
        }

        /// <summary>
        /// Stops all three elements, which in WPF also returns them to the start, and leaves the
        /// player paused with the same button style PlayerPause uses, so the next Play_Click starts
        /// playback.
        /// </summary>
        private void Stop_Click()
        {
            mainMedia.Stop();
            cameraMedia.Stop();
            soundMedia.Stop();
            Play.Style = buttonStyles[DiagnosticsHelper.Decrypt("BNDM77QbqBmNU80z1SjkymIi+aOr5nKW")] as Style;
            _IsPaused = true;
        }

        /// <summary>
        /// Button handlers delegate to the parameterless versions, which the media and key code
        /// also call.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            Play_Click();
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            Stop_Click();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The path is built by plain concatenation, so OutputFolder must end with a
                // separator; e.g. C:\Out\ with project P and session S gives C:\Out\P\S\.
                string path = Paths.OutputFolder + Project.FolderName + @"\" + CurrentRecording.FolderName + @"\";
                // Each of three files is renamed only if present, to the name its media element's
                // Source uses below; Window_Closed reverses these renames. File.Move throws if the
                // target already exists, which lands in the catch below.
                if (File.Exists(path + DiagnosticsHelper.Decrypt("tSKI3xsQALw=")))
                    File.Move(path + DiagnosticsHelper.Decrypt("tSKI3xsQALw="), path + DiagnosticsHelper.Decrypt("8vvfxQlLeifFiUGzQTfrBQ=="));
                if (File.Exists(path + DiagnosticsHelper.Decrypt("MddnF/29arg=")))
                    File.Move(path + DiagnosticsHelper.Decrypt("MddnF/29arg="), path + DiagnosticsHelper.Decrypt("l50UNMtmnvvFiUGzQTfrBQ=="));
                if (File.Exists(path + DiagnosticsHelper.Decrypt("cQADOuqiwlI=")))
                    File.Move(path + DiagnosticsHelper.Decrypt("cQADOuqiwlI="), path + DiagnosticsHelper.Decrypt("s9WsVIkFvICDP4ZVysDiUA=="));
                mainMedia.Source = new Uri(path + DiagnosticsHelper.Decrypt("l50UNMtmnvvFiUGzQTfrBQ=="), UriKind.RelativeOrAbsolute);
                cameraMedia.Source = new Uri(path + DiagnosticsHelper.Decrypt("8vvfxQlLeifFiUGzQTfrBQ=="), UriKind.RelativeOrAbsolute);
                soundMedia.Source = new Uri(path + DiagnosticsHelper.Decrypt("s9WsVIkFvICDP4ZVysDiUA=="), UriKind.RelativeOrAbsolute);
                // Adjust Slider dimensions since its range is now set
                progressSlider.Minimum = 0.0;
                // Duration may still be the stored value here; player_MediaOpened resets the range
                // once the real length is known.
                progressSlider.Maximum = CurrentRecording.Duration;
                // Marking the player paused first makes Play_Click start playback instead of
                // pausing.
                _IsPaused = true;
                Play_Click(); // start video as soon as it is loaded
            }
            catch (Exception ex)
            {
                // Any failure above, from an unset property to a file error, is shown in a message
                // box and the window closes.
                System.Windows.MessageBox.Show(ex.Message, DiagnosticsHelper.Decrypt("ClIYIQla6+nDhdpKXI4sU2Ii+aOr5nKW"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Close();
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (Key.Escape == e.Key) Close();
            if (Key.Space == e.Key)
            {
                if (_IsPaused)
                    Play_Click();
                else
                    PlayerPause();
            }
            // Left alone seeks 2 s back, Shift+Left 10 s.
            if (Key.Left == e.Key && ModifierKeys.Shift != e.KeyboardDevice.Modifiers)
            {
                TimeSpan ts = TimeSpan.FromSeconds(2);
                mainMedia.Position -= ts;
                cameraMedia.Position -= ts;
                soundMedia.Position -= ts;
            }
            // Shift must be the only modifier held: with Ctrl+Shift the modifiers are not exactly
            // Shift, so the 2 s branch above runs instead of this one.
            if (Key.Left == e.Key && ModifierKeys.Shift == e.KeyboardDevice.Modifiers)
            {
                TimeSpan ts = TimeSpan.FromSeconds(10);
                mainMedia.Position -= ts;
                cameraMedia.Position -= ts;
                soundMedia.Position -= ts;
            }
            // As with Left: Right alone moves forward 2 s, Shift+Right 10 s.
            if (Key.Right == e.Key && ModifierKeys.Shift != e.KeyboardDevice.Modifiers)
            {
                TimeSpan ts = TimeSpan.FromSeconds(2);
                mainMedia.Position += ts;
                cameraMedia.Position += ts;
                soundMedia.Position += ts;
            }
            if (Key.Right == e.Key && ModifierKeys.Shift == e.KeyboardDevice.Modifiers)
            {
                TimeSpan ts = TimeSpan.FromSeconds(10);
                mainMedia.Position += ts;
                cameraMedia.Position += ts;
                soundMedia.Position += ts;
            }
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Same path as Window_Loaded; each file the load renamed is moved back to its earlier
            // name, again only if it is present.
            string path = Paths.OutputFolder + Project.FolderName + @"\" + CurrentRecording.FolderName + @"\";
            if (File.Exists(path + DiagnosticsHelper.Decrypt("8vvfxQlLeifFiUGzQTfrBQ=="))) File.Move(path + DiagnosticsHelper.Decrypt("8vvfxQlLeifFiUGzQTfrBQ=="), path + DiagnosticsHelper.Decrypt("tSKI3xsQALw="));
            if (File.Exists(path + DiagnosticsHelper.Decrypt("l50UNMtmnvvFiUGzQTfrBQ=="))) File.Move(path + DiagnosticsHelper.Decrypt("l50UNMtmnvvFiUGzQTfrBQ=="), path + DiagnosticsHelper.Decrypt("MddnF/29arg="));
            if (File.Exists(path + DiagnosticsHelper.Decrypt("s9WsVIkFvICDP4ZVysDiUA=="))) File.Move(path + DiagnosticsHelper.Decrypt("s9WsVIkFvICDP4ZVysDiUA=="), path + DiagnosticsHelper.Decrypt("cQADOuqiwlI="));
        }

        /// <summary>
        /// While the pointer moves over the panel its background is black at alpha 200 of 255
        /// (about 78% opaque); leaving drops it to 100 (about 39%).
        /// </summary>
        private void DockPanel_MouseMove(object sender, MouseEventArgs e)
        {
            Color c = new Color();
            c.A = 200; c.B = c.G = c.R = 0;
            controlPanel.Background = new SolidColorBrush(c);
        }

        private void DockPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            Color c = new Color();
            c.A = 100; c.B = c.G = c.R = 0;
            controlPanel.Background = new SolidColorBrush(c);
        }
    }
}
