using System.Windows;

namespace UsabilityStudio
{
    /// <summary>
    /// Edits the recording settings in place: output folder, file name, suffix, codec, frame
    /// size and frame rate. The caller saves them once the window is closed.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public CodecSettings Paths { get; set; }

        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            DataContext = Paths;
            folderTextBox.Text = Paths.OutputFolder;
        }

        /// <summary>
        /// The folder keeps its closing backslash, since paths are joined to it without one.
        /// </summary>
        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            FolderPickerDialog dialog = new FolderPickerDialog();
            dialog.Title = Properties.Resources.LabelPathToProject;
            dialog.InitialFolder = Paths.OutputFolder;
            if (true == dialog.ShowDialog(this))
            {
                Paths.OutputFolder = dialog.SelectedPath.TrimEnd('\\') + "\\";
                folderTextBox.Text = Paths.OutputFolder;
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
