/*
 * Loads sessions, per-session items, test tasks and testees from the database into the shared
 * AppState collections, and handles the main window's project and session commands. Each loader
 * appends rows to collections that are already in memory, and none of them clears those
 * collections first. The commands for a new project, a new test and the testee list all pass
 * through the same license gate. That gate shows the registration window and shuts the application
 * down if neither licenseInfo nor IsLicenseValid accepts the license. Deletions remove files and
 * folders first, then update the bound lists, and then persist with SaveProjects.
 */
namespace UsabilityStudio
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.IO;
    using System.Web;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using UsabilityStudio.Classes;
    using UsabilityStudio.Properties;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills each project's sessions. LoadSessionItems and LoadTestTasks walk project.Sessions,
        /// so they must run after this, or they find nothing.
        /// </summary>
        private void LoadTests()
        {
            // Get all project data from database
            foreach (Project project in AppState.allProjects)
            {
                // The query text comes from DiagnosticsHelper.Decrypt, and the project id and a
                // closing quote are appended to it, so one query runs per project.
                DataTable dbTable = Db.ExecuteSqlSelect(DiagnosticsHelper.Decrypt("ewM+x/zd80W9TtybkG8HRU+H2LuWuL2JdytJem1qyDDlXbW8VTbCJA==") + project.Id.ToString() + "'");
                // A null table and an empty table are handled the same way: the project keeps
                // whatever sessions it already had.
                if (dbTable != null && 0 < dbTable.Rows.Count)
                {
                    for (int i = 0; i < dbTable.Rows.Count; i++)
                    {
                        Session session = new Session();
                        // Columns are read by position: 0 id, 2 started, 3 name, 4 description, 6
                        // logger, 7 task count and 8 time limit. Columns 1 and 5 are not read. The
                        // int.Parse calls need numeric text in columns 0, 7 and 8.
                        session.Id = int.Parse(dbTable.Rows[i].ItemArray[0].ToString());
                        session.Started = IdHelper.EncodeTokens(dbTable.Rows[i].ItemArray[2].ToString());
                        session.Name = IdHelper.EncodeTokens(dbTable.Rows[i].ItemArray[3].ToString());
                        session.Description = IdHelper.EncodeTokens(dbTable.Rows[i].ItemArray[4].ToString());
                        // The screen record names are not read from the row and always start out
                        // empty for loaded sessions.
                        session.MasterScreenRecordName = "";
                        session.HelperScreenRecordName = "";
                        session.TestLoggerName = IdHelper.EncodeTokens(dbTable.Rows[i].ItemArray[6].ToString());
                        session.TaskCount = int.Parse(dbTable.Rows[i].ItemArray[7].ToString());
                        session.TimeLimit = int.Parse(dbTable.Rows[i].ItemArray[8].ToString());
                        // Sessions are appended without any duplicate check, so calling this twice
                        // lists every session twice.
                        project.Sessions.Add(session);
                    }
                }
            }
        }


        private void LoadSessionItems()
        {
            // Get all session data from database
            foreach (Project project in AppState.allProjects)
            {
                foreach (Session session in project.Sessions)
                {
                    // One query runs per session, built from a decrypted prefix, the session id
                    // and a decrypted suffix.
                    DataTable dbTable = Db.ExecuteSqlSelect(DiagnosticsHelper.Decrypt("ewM+x/zd80ULWvCkINH3khUwNOniEkSgiSNTxTMXnh73m+QDvR3NlA==") + session.Id.ToString() + DiagnosticsHelper.Decrypt("0gO5V2ejU+M="));
                    if (dbTable != null && 0 < dbTable.Rows.Count)
                    {
                        for (int i = 0; i < dbTable.Rows.Count; i++)
                        {
                            SessionFile taskData = new SessionFile();
                            // Columns 0 to 2 become Id, SessionId and TimeLimit through
                            // GetHashCode on the cell values, and column 3 becomes the
                            // description.
                            taskData.Id = dbTable.Rows[i].ItemArray[0].GetHashCode();
                            taskData.SessionId = dbTable.Rows[i].ItemArray[1].GetHashCode();
                            taskData.TimeLimit = dbTable.Rows[i].ItemArray[2].GetHashCode();
                            taskData.Description = IdHelper.EncodeTokens(dbTable.Rows[i].ItemArray[3].ToString());
                            // SortOrder numbers the items of one session from 1 in load order, e.g.
                            // the third row gets 3.
                            taskData.SortOrder = session.Tasks.Count + 1;
                            // The loaded items go into session.Tasks, which is the same list that
                            // OnNewTestClick fills from the test window.
                            session.Tasks.Add(taskData);
                        }
                    }
                }
            }
        }


        private void LoadTestTasks()
        {
            //  Get all task data from database
            foreach (Project project in AppState.allProjects)
            {
                foreach (Session session in project.Sessions)
                {
                    // This query has the same shape as the session query: a decrypted prefix, the
                    // session id and a closing quote.
                    DataTable dbTable = Db.ExecuteSqlSelect(DiagnosticsHelper.Decrypt("ewM+x/zd80V18oFOmwdsu5iPQ1bVkwffrn083LX+oHBktzsmO4NKNQ==") + session.Id.ToString() + "'");
                    if (dbTable != null && 0 < dbTable.Rows.Count)
                    {
                        for (int i = 0; i < dbTable.Rows.Count; i++)
                        {
                            TestTask task = new TestTask();
                            task.ikey = dbTable.Rows[i].ItemArray[0].GetHashCode();
                            task.SessionKey = dbTable.Rows[i].ItemArray[1].GetHashCode();
                            task.Title = IdHelper.EncodeTokens(dbTable.Rows[i].ItemArray[2].ToString());
                            task.Type = dbTable.Rows[i].ItemArray[3].GetHashCode();

                            // Rows from this query go into session.logData rather than
                            // session.Tasks, so they stay separate from the items loaded by
                            // LoadSessionItems.
                            session.logData.Add(task);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// A single query loads every testee, with no filter on project or session.
        /// </summary>
        private void LoadTestees()
        {
            // Get all testee data from database
            DataTable actors = Db.ExecuteSqlSelect(DiagnosticsHelper.Decrypt("ewM+x/zd80W9TtybkG8HRfp7uXxsnqA6"));
            if (actors != null && 0 < actors.Rows.Count)
            {
                for (int i = 0; i < actors.Rows.Count; i++)
                {
                    Testee actor = new Testee();
                    actor.ikey = actors.Rows[i].ItemArray[0].GetHashCode();
                    actor.Name = IdHelper.EncodeTokens(actors.Rows[i].ItemArray[1].ToString());
                    actor.Description = IdHelper.EncodeTokens(actors.Rows[i].ItemArray[2].ToString());
                    actor.Profile = IdHelper.EncodeTokens(actors.Rows[i].ItemArray[3].ToString());
                    actor.Age = actors.Rows[i].ItemArray[4].GetHashCode();
                    // Testees are appended to AppState.allTestees, so loading them again produces
                    // duplicates.
                    AppState.allTestees.Add(actor);
                }
            }
        }
        

        /// <summary>
        /// Opens the project name dialog and, when a name is entered, adds a project with the next
        /// free id, selects it, makes sure its folder exists and saves.
        /// </summary>
        void OnNewProjectClick(object sender, RoutedEventArgs e)
        {
            // Opening for project information
            ProjectNameDialog newProject = new ProjectNameDialog();
            newProject.Owner = this;
            newProject.Projects = AppState.allProjects;
            // The dialog is created before the license gate, but it is only shown if the gate
            // passes. A second failed check after the registration window ends the application.
            if (licenseInfo.IsRegistered == false && !IsLicenseValid())
            {
                RegistrationWindow licenseWin = new RegistrationWindow();
                licenseWin.Owner = this;
                licenseWin.ShowDialog();
                if (licenseInfo.IsRegistered == false && !IsLicenseValid())
                {
                    Application.Current.Shutdown();
                    return;
                }
            }
            newProject.ShowDialog();
            // A null or empty name cancels the command, but the list is still refreshed at the
            // end.
            if ((newProject.ProjectName != null) && ("" != newProject.ProjectName))
            {
                Project project = new Project();
                // The id is worked out from the projects already in memory, before the new project
                // is added to them.
                project.Id = IdHelper.NextProjectId(AppState.allProjects);
                project.Name = newProject.ProjectName;
                project.Description = newProject.Description;
                AppState.allProjects.Add(project);
                projectsList.SelectedItem = project;
                IdHelper.EnsureProjectDirectory(Paths, project);
                SaveProjects();
            }
            projectsList.Items.Refresh();
        }


        /// <summary>
        /// Returns true for a registered installation. Otherwise it returns true only if a date
        /// stored in the registry and the age of a folder both fall within the trial window.
        /// </summary>
        private bool IsLicenseValid()
        {
            // Check the registration and the remaining trial days
            RegistrationInfo registration = new RegistrationInfo();
            if (registration.IsRegistered)
                return true;
            // nAbleday starts at 50, which fails the final nAbleday < 32 test, so the folder found
            // further down must exist for a trial to pass.
            int nCurDate = 0, nOldDate = 0, nAbleday = 50;
            Microsoft.Win32.RegistryKey osReg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DiagnosticsHelper.Decrypt("Vjrhx8+0x3KiDdK4redqSPmdRuYOl/BIXMmVS6J2/6s="));
            if (null != osReg)
            {
                object setup = osReg.GetValue(DiagnosticsHelper.Decrypt("4pi6n0VDIow="));
                if (null != setup)
                {
                    String strSetup = (string)setup;
                    if (32 == strSetup.Length)
                    {
                        // The stored value is used only if it is 32 characters long and its
                        // character at index 12 matches the first character of ToHexDigit for the
                        // current year minus 2010. Otherwise both dates stay 0 and the check
                        // fails.
                        if (strSetup[12] == ToHexDigit(DateTime.Now.Year - 2010)[0])
                        {
                            // Each month counts as 32 days, so 5 March gives 2 * 32 + 5 = 69.
                            nCurDate = (DateTime.Now.Month - 1) * 32 + DateTime.Now.Day;
                            // Characters 15, 25 and 3 are joined into a number and must be digits
                            // for int.Parse. For example "0", "6" and "0" give 60, and against 69
                            // the difference is 9, which is within 32.
                            nOldDate = int.Parse(strSetup[15].ToString() + strSetup[25].ToString() + strSetup[3].ToString());
                        }
                    }
                }
            }
            if (null != osReg)
            {
                object path1 = osReg.GetValue(DiagnosticsHelper.Decrypt("YSXYGcVve2A="));
                if (null != path1)
                {
                    String strPath1 = (string)path1;
                    // The folder path is built from a registry value plus a decrypted suffix, and
                    // the folder's creation time sets the number of days used so far.
                    if (Directory.Exists(strPath1 + DiagnosticsHelper.Decrypt("w2HdxoMiUctcbael7H8Swg==")))
                    {
                        DateTime createTime = Directory.GetCreationTime(strPath1 + DiagnosticsHelper.Decrypt("w2HdxoMiUctcbael7H8Swg=="));
                        TimeSpan ts = DateTime.Now - createTime;
                        nAbleday = ts.Days;
                    }
                }
            }
            // Both dates must be positive, at most 32 day units apart, and the folder must be
            // between 0 and 31 days old.
            if (0 < nOldDate && 0 < nCurDate && 32 >= nCurDate - nOldDate && 0 <= nAbleday && nAbleday < 32) 
                return true;
            return false;
        }


        /// <summary>
        /// Opens the test window on the current project selection and, if a name was entered,
        /// builds a session with the next free session id and no time limit or task count.
        /// </summary>
        void OnNewTestClick(object sender, RoutedEventArgs e)
        {
            // Opening for test information
            TestWindow testWin = new TestWindow();
            testWin.Owner = this;
            testWin.CategoryBox.ItemsSource = AppState.allProjects;
            testWin.CategoryBox.SelectedItem = projectsList.SelectedItem;
            testWin.Db = Db;
            testWin.allProjects = AppState.allProjects;
            if (licenseInfo.IsRegistered == false && !IsLicenseValid())
            {
                RegistrationWindow licenseWin = new RegistrationWindow();
                licenseWin.Owner = this;
                licenseWin.ShowDialog();
                if (licenseInfo.IsRegistered == false && !IsLicenseValid())
                {
                    Application.Current.Shutdown();
                    return;
                }
            }
            testWin.ShowDialog();
            if ((testWin.EnteredName != null) && ("" != testWin.EnteredName))
            {
                Session session = new Session();
                session.Id = IdHelper.NextSessionId(AppState.allProjects);
                session.Name = testWin.EnteredName;
                session.Started = testWin.InitialText;
                session.TimeLimit = 0;
                session.TaskCount = 0;
                session.MasterScreenRecordName = "";
                session.Description = testWin.Description;
                Project project = null;
                foreach (Project p in AppState.allProjects)
                {
                    // The loop does not break, so if several projects share the category name, the
                    // last one wins.
                    if (p.Name == testWin.Category)
                    {
                        project = p;
                    }
                }
                // A category that matches no project name creates a new project with that name and
                // the next project id.
                if (null == project)
                {
                    project = new Project();
                    project.Id = IdHelper.NextProjectId(AppState.allProjects);
                    project.Name = testWin.Category;
                    AppState.allProjects.Add(project);
                }
                // The task items are taken from a resource of the test window. Each item is given
                // the new session's id and a SortOrder counting up from 1 in collection order.
                ObservableCollection<SessionFile> taskItems = (ObservableCollection<SessionFile>)testWin.Resources[DiagnosticsHelper.Decrypt("9CIoY3p6n5pM/JcS4gqfyQ==")];
                foreach (SessionFile taskData in taskItems)
                {
                    taskData.SessionId = session.Id;
                    taskData.SortOrder = session.Tasks.Count + 1;
                    session.Tasks.Add(taskData);
                }
                IdHelper.CreateSession(Paths, project, session);
                // Selected once the session is in its project's list, with that project selected, so
                // the sessions list shows it.
                projectsList.SelectedItem = project;
                ctrlSessionsList.SelectedItem = session;
                SaveProjects();
            }
            // RefreshSelection runs whether or not a session was created.
            RefreshSelection();
        }


        void OnTesteesClick(object sender, RoutedEventArgs e)
        {
            // Opening for testee list
            if (licenseInfo.IsRegistered == false && !IsLicenseValid())
            {
                RegistrationWindow licenseWin = new RegistrationWindow();
                licenseWin.Owner = this;
                licenseWin.ShowDialog();
                if (licenseInfo.IsRegistered == false && !IsLicenseValid())
                {
                    Application.Current.Shutdown();
                    return;
                }
            }
            // The main window's testee collection is passed to the constructor, and the same
            // collection object is also stored in the dialog's resources.
            ObservableCollection<Testee> testees = (ObservableCollection<Testee>)this.Resources["listOfTestees"];
            TesteesWindow testeesWin = new TesteesWindow(testees);
            testeesWin.Db = Db;
            testeesWin.Resources[DiagnosticsHelper.Decrypt("aqQJG3OVb1X6e7l8bJ6gOg==")] = testees;
            testeesWin.ShowDialog();
        }


        private void OnProjectsKeyDown(object sender, KeyEventArgs e)
        {
            ListViewItem lw_item;
            // pressed Delete
            if (Key.Delete == e.Key)
            {
                // After a project is deleted, the focus goes back to the projects list.
                DeleteSelectedProject();
                Keyboard.Focus(projectsList);
            }

            // pressed right arrow key
            if (Key.Right == e.Key)
            {
                // The Right key moves into the sessions list only when it has items. It selects
                // the first session and focuses that session's container.
                if (0 < ctrlSessionsList.Items.Count)
                {
                    // test list items activation
                    ctrlSessionsList.SelectedIndex = 0;
                    lw_item = (ListViewItem)ctrlSessionsList.ItemContainerGenerator.ContainerFromItem(ctrlSessionsList.SelectedItem);
                    lw_item.Focus();
                }
            }
        }


        private void DeleteSelectedProject()
        {
            // Delete selected project
            String question;
            // Gets the selected project
            ObservableCollection<Project> projects = (ObservableCollection<Project>)projectsList.ItemsSource;
            // The index is kept before removal so that a neighbouring project can be selected
            // afterwards.
            Project selectedProject = (Project)projectsList.SelectedItem;
            int index = projectsList.SelectedIndex;
            if (null == selectedProject) return;

            // Confirmation of project deletion
            question = Properties.Resources.QuestionDeleteProject;
            question = question.Replace("{%1}", selectedProject.Name);
            ConfirmDialog confirmDialog = new ConfirmDialog();
            confirmDialog.WindowTitle = Properties.Resources.TextUsabilityStudio;
            confirmDialog.Question = question;
            confirmDialog.Owner = this;
            confirmDialog.ShowDialog();

            // Selected project removal
            if (confirmDialog.IsYes)
            {
                ClosePreview();
                foreach (Session session in selectedProject.Sessions)
                {
                    // Passing false leaves the on-screen sessions list alone, because the whole
                    // project is removed below. Each call still runs SaveProjects.
                    DeleteTestFiles(selectedProject, session, false);
                }

                // Project folder deletion
                #region DirectoryDelete(selectedProject)
                String path = Paths.OutputFolder + selectedProject.FolderName;
                try
                {
                    if (Directory.Exists(path))
                    {
                        // Directory.Delete without recursion only removes an empty folder. Any
                        // exception is ignored, so the project leaves the list even if its folder
                        // stays on disk.
                        Directory.Delete(path);
                    }
                }
                catch (Exception)
                {
                }
                #endregion
                // remove from list on screen
                projects.Remove(selectedProject);

                // index design
                if (0 <= index)
                {
                    // The same index is reselected if it is still in range, otherwise the last
                    // project. For example, deleting index 2 of 3 selects index 1. With no
                    // projects left, the index becomes -1.
                    if (projectsList.Items.Count <= index)
                        projectsList.SelectedIndex = projectsList.Items.Count - 1;
                    else
                        projectsList.SelectedIndex = index;
                }

                SaveProjects();
            }
            RefreshSelection();
        }

        
        /// <summary>
        /// Deletes a session's known data files and then its folder. When removeFromList is true,
        /// it also removes the session from the collection bound to the sessions list, and it
        /// always saves.
        /// </summary>
        private void DeleteTestFiles(Project project, Session test, bool removeFromList)
        {
            // Delete for test information
            try
            {
                String path = Paths.OutputFolder + project.FolderName + "\\" + test.FolderName;
                // Only these fixed file names are removed. If any other file is present, the
                // non-recursive Directory.Delete fails, and the catch below ignores that failure.
                if (File.Exists(path + "\\bin.a"))
                    File.Delete(path + "\\bin.a");
                if (File.Exists(path + "\\bin.b"))
                    File.Delete(path + "\\bin.b");
                if (File.Exists(path + "\\bin.c"))
                    File.Delete(path + "\\bin.c");
                if (File.Exists(path + "\\bin.d"))
                    File.Delete(path + "\\bin.d");
                if (File.Exists(path + "\\bin.e"))
                    File.Delete(path + "\\bin.e");
                if (File.Exists(path + "\\bin.a.avi"))
                    File.Delete(path + "\\bin.a.avi");
                if (File.Exists(path + "\\bin.b.avi"))
                    File.Delete(path + "\\bin.b.avi");
                if (File.Exists(path + "\\bin.c.wav"))
                    File.Delete(path + "\\bin.c.wav");
                Directory.Delete(path);
            }
            #region Catch
            catch (Exception)
            {
            }
            #endregion

            // List removal and saving happen even if deleting the files failed.
            if (removeFromList)
            {
                ObservableCollection<Session> sessions = (ObservableCollection<Session>)ctrlSessionsList.ItemsSource;
                sessions.Remove(test);
            }
            SaveProjects();
        }

        
        private void OnTestsKeyDown(object sender, KeyEventArgs e)
        {
            ListViewItem lw_item;

            // pressed Delete
            if (Key.Delete == e.Key)
            {
                // The Return key opens the session only while CurrentRecording exists and is open.
                // The Left key focuses the selected project's container if one has been generated.
                DeleteSession();
            }

            // pressed In Enter
            if (Key.Return == e.Key)
            {
                // test screen startup
                if (CurrentRecording != null && CurrentRecording.IsOpen)
                    LoadTestSessionClick(sender, e);
            }

            // pressed left arrow key
            if (Key.Left == e.Key)
            {
                // project items activation
                lw_item = (ListViewItem)projectsList.ItemContainerGenerator.ContainerFromItem(projectsList.SelectedItem);
                if (lw_item != null)
                    lw_item.Focus();
            }
        }
    }
}
