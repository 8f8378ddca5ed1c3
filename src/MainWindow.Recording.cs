using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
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
        /// Set while code moves the slider (DTimer_Tick, a new session's length), so that move is
        /// not taken for a seek.
        /// </summary>
        private bool isTimerMovingSlider = false;

        /// <summary>
        /// The session folder whose recordings the preview has moved to its tracks' names; null
        /// while the preview holds none.
        /// </summary>
        private string previewFolder = null;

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
            buttonRecord.Content = Properties.Resources.ButtonStartRecording;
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
        /// the start. As in PlayerWindow, each recording is moved from its first name to the name
        /// its track loads; ClosePreview moves them back.
        /// </summary>
        private void LoadTestSessionClick(object sender, RoutedEventArgs e)
        {
            RefreshSelection();
            if (null == SelectedProject || null == CurrentRecording) return;
            textSelectedProjectName.Text = SelectedProject.Name;
            textSelectedSessionName.Text = CurrentRecording.Name;
            ClosePreview();
            string folder = IdHelper.GetSessionPath(Paths, SelectedProject, CurrentRecording);
            previewFolder = folder;
            MoveRecording(folder, DiagnosticsHelper.Decrypt("tSKI3xsQALw="), DiagnosticsHelper.Decrypt("8vvfxQlLeifFiUGzQTfrBQ=="));
            MoveRecording(folder, DiagnosticsHelper.Decrypt("MddnF/29arg="), DiagnosticsHelper.Decrypt("l50UNMtmnvvFiUGzQTfrBQ=="));
            MoveRecording(folder, DiagnosticsHelper.Decrypt("cQADOuqiwlI="), DiagnosticsHelper.Decrypt("s9WsVIkFvICDP4ZVysDiUA=="));
            MediaPlayer.Source = new Uri(folder + DiagnosticsHelper.Decrypt("l50UNMtmnvvFiUGzQTfrBQ=="), UriKind.RelativeOrAbsolute);
            ctrlViewerCenter.Source = new Uri(folder + DiagnosticsHelper.Decrypt("8vvfxQlLeifFiUGzQTfrBQ=="), UriKind.RelativeOrAbsolute);
            ctrlViewerRight.Source = new Uri(folder + DiagnosticsHelper.Decrypt("s9WsVIkFvICDP4ZVysDiUA=="), UriKind.RelativeOrAbsolute);
            MediaPlayer.Pause();
            ctrlViewerCenter.Pause();
            ctrlViewerRight.Pause();
            isTimerMovingSlider = true;
            sliderPosition.Maximum = CurrentRecording.Duration;
            isTimerMovingSlider = false;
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
        /// Lets the preview's files go and moves them back to their first names, so that they
        /// can be renamed, moved, deleted, packed, exported or recorded again.
        /// </summary>
        private void ClosePreview()
        {
            playbackTimer.Stop();
            MediaPlayer.Close();
            ctrlViewerCenter.Close();
            ctrlViewerRight.Close();
            if (null == previewFolder) return;
            MoveRecording(previewFolder, DiagnosticsHelper.Decrypt("8vvfxQlLeifFiUGzQTfrBQ=="), DiagnosticsHelper.Decrypt("tSKI3xsQALw="));
            MoveRecording(previewFolder, DiagnosticsHelper.Decrypt("l50UNMtmnvvFiUGzQTfrBQ=="), DiagnosticsHelper.Decrypt("MddnF/29arg="));
            MoveRecording(previewFolder, DiagnosticsHelper.Decrypt("s9WsVIkFvICDP4ZVysDiUA=="), DiagnosticsHelper.Decrypt("cQADOuqiwlI="));
            previewFolder = null;
        }

        private static void MoveRecording(string folder, string fromName, string toName)
        {
            if (File.Exists(folder + fromName))
                File.Move(folder + fromName, folder + toName);
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            ClosePreview();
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
