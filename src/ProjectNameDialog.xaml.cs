/*
 * Dialog for entering or editing a project's name and description, keeping OK enabled only when
 * the trimmed name is not empty and no other project in Projects has it. Callers set Projects, and
 * EditedProject when editing, before showing it. OK stores the trimmed texts in ProjectName and
 * Description; Escape sets both to empty strings, and Cancel leaves them as they were.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UsabilityStudio
{
    public partial class ProjectNameDialog : Window
    {
        private string _ProjectName;
        public string ProjectName
        {
            get { return _ProjectName; }
            set { _ProjectName = value; }
        }
        private string _Description;
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        private ObservableCollection<Project> _Projects;
        public ObservableCollection<Project> Projects
        {
            get { return _Projects; }
            set { _Projects = value; }
        }
        private Project _EditedProject;
        public Project EditedProject
        {
            get { return _EditedProject; }
            set { _EditedProject = value; }
        }

        public ProjectNameDialog()
        {
            InitializeComponent();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            ProjectName = nameTextBox.Text.Trim();
            Description = descriptionTextBox.Text.Trim();
            Close();
        }

        private void nameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Assigning Text inside this handler can raise TextChanged again, so these steps may
            // run nested; each pass only removes characters, so the nesting ends.
            int saveCaretIndex = nameTextBox.CaretIndex;
            // Strips the characters Windows forbids in file names, plus the single quote.
            nameTextBox.Text = nameTextBox.Text.Replace("*", "");
            nameTextBox.Text = nameTextBox.Text.Replace(":", "");
            nameTextBox.Text = nameTextBox.Text.Replace("/", "");
            nameTextBox.Text = nameTextBox.Text.Replace("?", "");
            nameTextBox.Text = nameTextBox.Text.Replace(">", "");
            nameTextBox.Text = nameTextBox.Text.Replace("<", "");
            nameTextBox.Text = nameTextBox.Text.Replace("|", "");
            nameTextBox.Text = nameTextBox.Text.Replace("'", "");
            nameTextBox.Text = nameTextBox.Text.Replace("\"", "");
            nameTextBox.Text = nameTextBox.Text.Replace("\\", "");
            nameTextBox.CaretIndex = saveCaretIndex;

            if ("" == nameTextBox.Text.Trim())
            {
                okButton.IsEnabled = false;
                return;
            }

            // With no project list, no name is taken, so any name that is not empty enables OK.
            if (null != Projects)
            {
                foreach (Project p in Projects)
                {
                    // The project being edited is skipped by reference, so an edit may keep its
                    // own name.
                    if (p.Name == nameTextBox.Text.Trim() && _EditedProject != p)
                    {
                        okButton.IsEnabled = false;
                        return;
                    }
                }
            }

            okButton.IsEnabled = true;
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (null == Projects) return; // not initialized yet

            if (null != _EditedProject) // Edit Existing project instead of creating new one
            {
                // Setting Text runs nameTextBox_TextChanged, which strips forbidden characters and
                // sets OK before the checks below.
                nameTextBox.Text = _EditedProject.Name.Trim();
                // Cuts a stored name longer than MaxLength; e.g. 60 characters with MaxLength 50
                // keeps the first 50.
                if (nameTextBox.MaxLength < nameTextBox.Text.Length)
                    nameTextBox.Text = nameTextBox.Text.Substring(0, nameTextBox.MaxLength);
                descriptionTextBox.Text = _EditedProject.Description.Trim();
            }

            // Repeats the duplicate check so OK starts disabled when the loaded name clashes; in
            // that case focus is not moved.
            foreach (Project project in Projects)
            {
                if (project.Name.Trim() == nameTextBox.Text.Trim() && _EditedProject != project)
                {
                    okButton.IsEnabled = false;
                    return;
                }
            }

            Keyboard.Focus(nameTextBox);

            if ("" == nameTextBox.Text.Trim()) okButton.IsEnabled = false;
            else okButton.IsEnabled = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (Key.Escape == e.Key)
            {
                // Escape empties both results before closing, unlike Cancel, which leaves them
                // unchanged.
                _ProjectName = "";
                _Description = "";
                Close();
            }
        }
    }
}
