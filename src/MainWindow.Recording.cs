using System;
using System.Globalization;
using System.Windows;
using UsabilityStudio.Classes;

namespace UsabilityStudio
{
    /// <summary>
    /// Recording through the recorder program and playing a session in the main window.
    /// </summary>
    public partial class MainWindow
    {
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Set while DTimer_Tick moves the slider, so that move is not taken for a seek.
        /// </summary>
        private bool isTimerMovingSlider = false;

        /// <summary>
        /// Asks the recorder to finish through its window, then brings the window back as
        /// CheckRecorderState does.
        /// </summary>
        private void StopRecording()
        {
            if (0 != hwndRecExe)
                SendMessage(hwndRecExe, WM_CLOSE, 0, 0);
            hwndRecExe = 0;
            CheckRecorderState();
        }

        /// <summary>
        /// The recorder has ended: the window comes back idle, and the selected session takes up
        /// the files the recorder left in its folder.
        /// </summary>
        private void CheckRecorderState()
        {
            Timer.Stop();
            buttonPreviousTask.Content = Properties.Resources.ButtonStartRecording;
            trayIcon.Visible = false;
            Show();
            RefreshSelection();
            if (null == SelectedProject || null == CurrentRecording) return;
            UpdateSessionPaths();
            SaveProjects();
            ctrlSessionsList.Items.Refresh();
            UpdateMenuState();
            // Opening the recording sets the session's duration from the media (MediaOpened).
            LoadTestSessionClick(this, null);
        }

        /// <summary>
        /// Shows the selected session in the recording area with its recordings opened, paused at
        /// the start.
        /// </summary>
        private void LoadTestSessionClick(object sender, RoutedEventArgs e)
        {
            RefreshSelection();
            if (null == SelectedProject || null == CurrentRecording) return;
            textSelectedProjectName.Text = SelectedProject.Name;
            textSelectedSessionName.Text = CurrentRecording.Name;
            playbackTimer.Stop();
            string folder = IdHelper.GetSessionPath(Paths, SelectedProject, CurrentRecording);
            MediaPlayer.Source = new Uri(folder + DiagnosticsHelper.Decrypt("MddnF/29arg="), UriKind.RelativeOrAbsolute);
            ctrlViewerCenter.Source = new Uri(folder + DiagnosticsHelper.Decrypt("tSKI3xsQALw="), UriKind.RelativeOrAbsolute);
            ctrlViewerRight.Source = new Uri(folder + DiagnosticsHelper.Decrypt("cQADOuqiwlI="), UriKind.RelativeOrAbsolute);
            MediaPlayer.Pause();
            ctrlViewerCenter.Pause();
            ctrlViewerRight.Pause();
            sliderPosition.Maximum = (double)CurrentRecording.Duration;
            DTimer_Tick(sender, e);
        }

        /// <summary>
        /// textTime shows "position / duration", both as VideoTimeConverter writes them.
        /// </summary>
        private void UpdateTimeLabel()
        {
            VideoTimeConverter converter = new VideoTimeConverter();
            textTime.Text = converter.Convert(MediaPlayer.Position, typeof(string), null, CultureInfo.CurrentCulture)
                + " / " + converter.Convert(TimeSpan.FromMilliseconds(sliderPosition.Maximum), typeof(string), null, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Keeps the slider and the time at the media's position while it plays.
        /// </summary>
        private void DTimer_Tick(object sender, EventArgs e)
        {
            isTimerMovingSlider = true;
            sliderPosition.Value = MediaPlayer.Position.TotalMilliseconds;
            isTimerMovingSlider = false;
            UpdateTimeLabel();
        }

        /// <summary>
        /// Lets the preview's files go, so that they can be renamed or moved.
        /// </summary>
        private void ClosePreview()
        {
            playbackTimer.Stop();
            MediaPlayer.Close();
            ctrlViewerCenter.Close();
            ctrlViewerRight.Close();
        }

        private void OnPlayClick(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Play();
            ctrlViewerCenter.Play();
            ctrlViewerRight.Play();
            playbackTimer.Start();
        }

        private void OnPauseClick(object sender, RoutedEventArgs e)
        {
            MediaPlayer.Pause();
            ctrlViewerCenter.Pause();
            ctrlViewerRight.Pause();
            playbackTimer.Stop();
            DTimer_Tick(sender, e);
        }

        /// <summary>
        /// Moving the slider by hand seeks all three recordings to its value.
        /// </summary>
        private void OnSliderPositionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isTimerMovingSlider) return;
            TimeSpan position = TimeSpan.FromMilliseconds(e.NewValue);
            MediaPlayer.Position = position;
            ctrlViewerCenter.Position = position;
            ctrlViewerRight.Position = position;
            UpdateTimeLabel();
        }
    }
}
