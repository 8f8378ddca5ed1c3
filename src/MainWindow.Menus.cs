/*
 * Handles the main window's menus and buttons that open dialogs, folders, help and the web site,
 * and the commands that rename or move projects and sessions. The edit handlers follow a fixed
 * order. ClosePreview releases the preview's files, MoveFolder renames the folder, and the new
 * name is kept only when that rename succeeded. UpdateSessionPaths, SaveProjects and a list
 * refresh then follow. The handlers share the window's AppState, Paths, licenseInfo and Db, and
 * read the selection through RefreshSelection, SelectedProject and CurrentRecording. Each dialog
 * is modal and owned by this window.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using UsabilityStudio.Classes;

namespace UsabilityStudio
{
    /// <summary>
    /// Handlers of the main window's menus and buttons that open a dialog, a folder or a page.
    /// </summary>
    public partial class MainWindow
    {
        private void OnRegisterClick(object sender, RoutedEventArgs e)
        {
            RegistrationWindow licenseWindow = new RegistrationWindow();
            licenseWindow.Owner = this;
            licenseWindow.ShowDialog();
            // The activation panel and menu item are hidden only once registration has succeeded;
            // otherwise they stay.
            if (licenseInfo.IsRegistered)
            {
                panelActivation.Visibility = Visibility.Collapsed;
                menuItemActivation.Visibility = Visibility.Collapsed;
            }
        }

        private void OnQuitClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Renames the selected project; its folder is renamed first, and the project keeps its
        /// old name when that fails.
        /// </summary>
        private void OnEditProjectClick(object sender, RoutedEventArgs e)
        {
            Project project = (Project)projectsList.SelectedItem;
            // Nothing happens while no project is selected.
            if (null == project) return;
            ProjectNameDialog dialog = new ProjectNameDialog();
            dialog.Owner = this;
            dialog.Projects = AppState.allProjects;
            dialog.EditedProject = project;
            dialog.ShowDialog();
            // An empty name leaves everything unchanged, the description included.
            if (string.IsNullOrEmpty(dialog.ProjectName)) return;
            string oldFolder = Paths.OutputFolder + project.FolderName;
            // The preview is closed before the move, since it holds and renames files inside the
            // folder.
            ClosePreview();
            // The new folder name comes from the project's id and the new name. A failed move
            // keeps the old name.
            if (MoveFolder(oldFolder, Paths.OutputFolder + IdHelper.FolderName(project.Id, dialog.ProjectName)))
                project.Name = dialog.ProjectName;
            // The description is saved whether or not the rename succeeded.
            project.Description = dialog.Description;
            UpdateSessionPaths();
            SaveProjects();
            projectsList.Items.Refresh();
        }

        private void OnDeleteProjectClick(object sender, RoutedEventArgs e)
        {
            DeleteSelectedProject();
        }

        /// <summary>
        /// Edits the selected session in the test window: name, description, tasks and project.
        /// Its folder is renamed first, and the session keeps its old name when that fails; a new
        /// project moves it there.
        /// </summary>
        private void OnEditSessionClick(object sender, RoutedEventArgs e)
        {
            // RefreshSelection runs before SelectedProject and CurrentRecording are read.
            RefreshSelection();
            Project project = SelectedProject;
            Session session = CurrentRecording;
            if (null == project || null == session) return;
            TestWindow testWin = new TestWindow();
            testWin.Owner = this;
            testWin.CategoryBox.ItemsSource = AppState.allProjects;
            testWin.CategoryBox.SelectedItem = project;
            testWin.Db = Db;
            testWin.allProjects = AppState.allProjects;
            testWin.EnteredName = session.Name;
            testWin.Description = session.Description;
            // The window edits copies of the tasks, so session.Tasks stays as it was when the
            // window returns with an empty name.
            ObservableCollection<SessionFile> taskItems = (ObservableCollection<SessionFile>)testWin.Resources[TestWindow.TasksKey];
            foreach (SessionFile task in session.Tasks)
                taskItems.Add(new SessionFile() { Id = task.Id, SessionId = task.SessionId, SortOrder = task.SortOrder, Description = task.Description, TimeLimit = task.TimeLimit });
            // A new project name creates a project, so the licence is checked as in OnNewTestClick.
            if (licenseInfo.IsRegistered == false && !IsLicenseValid())
            {
                RegistrationWindow licenseWin = new RegistrationWindow();
                licenseWin.Owner = this;
                licenseWin.ShowDialog();
                // The licence is checked a second time after the registration window, and a failed
                // check shuts the application down before the test window opens.
                if (licenseInfo.IsRegistered == false && !IsLicenseValid())
                {
                    Application.Current.Shutdown();
                    return;
                }
            }
            testWin.ShowDialog();
            // An empty name returns before anything is changed.
            if (string.IsNullOrEmpty(testWin.EnteredName)) return;

            string oldFolder = Paths.OutputFolder + project.FolderName + "\\" + session.FolderName;
            ClosePreview();
            // The session folder lies inside its project's folder; it is renamed for the new name,
            // and the new name is kept only when the rename succeeds.
            if (MoveFolder(oldFolder, Paths.OutputFolder + project.FolderName + "\\" + IdHelper.FolderName(session.Id, testWin.EnteredName)))
                session.Name = testWin.EnteredName;
            session.Description = testWin.Description;
            // The tasks are replaced by the window's list in its order and renumbered from 1, so
            // three tasks get 1, 2 and 3. Each also gets this session's id.
            session.Tasks.Clear();
            foreach (SessionFile task in taskItems)
            {
                task.SessionId = session.Id;
                task.SortOrder = session.Tasks.Count + 1;
                session.Tasks.Add(task);
            }

            Project target = null;
            // The name comparison is exact and case-sensitive; when several projects share the
            // name, the last one wins.
            foreach (Project p in AppState.allProjects)
                if (p.Name == testWin.Category) target = p;
            if (null == target)
                target = IdHelper.CreateProject(Paths, AppState.allProjects, IdHelper.NextProjectId(AppState.allProjects), testWin.Category, "");
            // The session is moved only when the project changed. A failed move is shown, and the
            // lists still select the target project and the session.
            if (target != project)
            {
                try
                {
                    IdHelper.MoveSession(Paths, project, target, session);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Properties.Resources.TextUsabilityStudio, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                projectsList.SelectedItem = target;
                ctrlSessionsList.SelectedItem = session;
            }
            // The paths, the saved projects and the lists are updated after every change.
            UpdateSessionPaths();
            SaveProjects();
            ctrlSessionsList.Items.Refresh();
            RefreshSelection();
        }

        private void OnDeleteSessionClick(object sender, RoutedEventArgs e)
        {
            DeleteSession();
        }

        private void OnExportVideoClick(object sender, RoutedEventArgs e)
        {
            RefreshSelection();
            if (null == SelectedProject || null == CurrentRecording) return;
            // The preview releases the session's files before the export window opens.
            ClosePreview();
            ExportWindow exportWindow = new ExportWindow();
            exportWindow.Owner = this;
            exportWindow.Paths = Paths;
            exportWindow.Project = SelectedProject;
            exportWindow.Test = CurrentRecording;
            exportWindow.ShowDialog();
        }

        /// <summary>
        /// Plays the selected session full screen. The preview lets its files go first, because
        /// the player renames them while it runs.
        /// </summary>
        private void OnFullScreenClick(object sender, RoutedEventArgs e)
        {
            RefreshSelection();
            if (null == SelectedProject || null == CurrentRecording) return;
            ClosePreview();
            PlayerWindow player = new PlayerWindow();
            player.Owner = this;
            player.HostWindow = this;
            player.Project = SelectedProject;
            player.CurrentRecording = CurrentRecording;
            player.Paths = Paths;
            // A borderless, maximized window fills the screen.
            player.WindowStyle = WindowStyle.None;
            player.WindowState = WindowState.Maximized;
            player.ShowDialog();
        }

        private void OnOpenProjectFolderClick(object sender, RoutedEventArgs e)
        {
            RefreshSelection();
            if (null != SelectedProject)
                Process.Start(IdHelper.GetProjectPath(Paths, SelectedProject));
        }

        private void OnOpenSessionFolderClick(object sender, RoutedEventArgs e)
        {
            RefreshSelection();
            if (null != SelectedProject && null != CurrentRecording)
                Process.Start(IdHelper.GetSessionPath(Paths, SelectedProject, CurrentRecording));
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            // The help file is looked up next to the executable.
            Process.Start(Path.Combine(Paths.ExecutableDirectory, Properties.Resources.HelpFileName));
        }

        private void OnAboutClick(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, Properties.Resources.TextCopyright + "\n\n" + Properties.Resources.TextAboutWarning, Properties.Resources.WindowTitleAbout, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnWebSiteClick(object sender, RoutedEventArgs e)
        {
            Process.Start(Properties.Resources.UrlWebSite);
        }

        /// <summary>
        /// Renames a project or session folder for a new name. A rename that fails (a folder in
        /// use, a change of letter case only) is shown, and false tells the caller to keep the old
        /// name; a missing folder has nothing to rename.
        /// </summary>
        private bool MoveFolder(string oldFolder, string newFolder)
        {
            try
            {
                // Equal paths or a missing old folder skip the move and still return true.
                if (oldFolder != newFolder && Directory.Exists(oldFolder))
                    Directory.Move(oldFolder, newFolder);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Properties.Resources.TextUsabilityStudio, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
