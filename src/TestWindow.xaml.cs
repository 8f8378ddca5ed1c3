using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UsabilityStudio.Classes;

namespace UsabilityStudio
{
    /// <summary>
    /// Enters a session: its project (an existing one, or a new name), name, description and
    /// tasks. EnteredName stays empty unless the dialog is closed with OK.
    /// </summary>
    public partial class TestWindow : Window
    {
        /// <summary>
        /// Key of the entered tasks in Resources, where the callers read them.
        /// </summary>
        public static readonly string TasksKey = DiagnosticsHelper.Decrypt("9CIoY3p6n5pM/JcS4gqfyQ==");

        private ObservableCollection<SessionFile> tasks = new ObservableCollection<SessionFile>();

        public SQLiteDb Db { get; set; }
        public ObservableCollection<Project> allProjects { get; set; } = new ObservableCollection<Project>();
        public string EnteredName { get; set; } = "";
        /// <summary>
        /// Kept as the session's Started text: the time the session was entered.
        /// </summary>
        public string InitialText { get; set; } = DateTime.Now.ToString();
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";

        public TestWindow()
        {
            InitializeComponent();
            Resources[TasksKey] = tasks;
            tasksList.ItemsSource = tasks;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Values set before the dialog opens are shown for editing; only OK gives them back.
            nameTextBox.Text = EnteredName;
            descriptionTextBox.Text = Description;
            EnteredName = "";
            OnFieldTextChanged(sender, null);
            Keyboard.Focus(nameTextBox);
        }

        private void OnFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // The session's name and the project's text become folder names, so the characters
            // that ProjectNameDialog strips from a project's name are stripped here as typed. The
            // box is the name box or the project box's own text box.
            TextBox box = null == e ? null : e.OriginalSource as TextBox;
            if (null != box)
            {
                // Assigning Text moves the caret, so its old index is put back afterwards.
                int saveCaretIndex = box.CaretIndex;
                string text = box.Text;
                foreach (string character in new string[] { "*", ":", "/", "?", ">", "<", "|", "'", "\"", "\\" })
                    text = text.Replace(character, "");
                if (text != box.Text)
                {
                    box.Text = text;
                    box.CaretIndex = saveCaretIndex;
                }
            }
            okButton.IsEnabled = "" != nameTextBox.Text.Trim() && "" != CategoryBox.Text.Trim();
        }

        private void OnAddTaskClick(object sender, RoutedEventArgs e)
        {
            if ("" == taskTextBox.Text.Trim()) return;
            // Ids go on from the highest in use, in the projects and in this list.
            int taskId = IdHelper.NextTaskId(allProjects);
            foreach (SessionFile task in tasks)
                if (taskId <= task.Id) taskId = task.Id + 1;
            tasks.Add(new SessionFile() { Id = taskId, SortOrder = tasks.Count + 1, Description = taskTextBox.Text.Trim() });
            taskTextBox.Text = "";
        }

        private void OnDeleteTaskClick(object sender, RoutedEventArgs e)
        {
            tasks.Remove(tasksList.SelectedItem as SessionFile);
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            EnteredName = nameTextBox.Text.Trim();
            Description = descriptionTextBox.Text.Trim();
            Category = CategoryBox.Text.Trim();
            Close();
        }
    }
}
