/*
 * The MainWindow code deletes sessions, opens the settings window, keeps each session's file paths
 * in step with the output folder, and enables menu items from the current selection. It also saves
 * and loads path settings in a file under the user's application-data folder, and starts the
 * external recorder. OnOpenClick, OnWindowLoaded and OnRunClick first check
 * licenseInfo.IsRegistered and IsLicenseValid. If both fail, they show RegistrationWindow once and
 * shut the application down if both still fail. Before launching the recorder, OnRunClick writes
 * the recording settings to a key under HKEY_CURRENT_USER, and buttonRecord's text decides whether
 * the next click starts or stops recording.
 */
namespace UsabilityStudio
{
    using System.CodeDom.Compiler;
    using System;
    using System.IO;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Data;
    using System.Windows.Forms;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using System.Diagnostics;
    using System.Collections.Generic;
    using Microsoft.Win32;
    using System.Reflection.Emit;
    using System.Security.Cryptography;
    using System.Text;
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Does nothing unless both a project and a session are selected. The session name replaces
        /// "{%1}" in the resource question, and only a Yes answer deletes anything.
        /// </summary>
        private void DeleteSession()
        {
            Project project = (Project)projectsList.SelectedItem;
            Session session = (Session)ctrlSessionsList.SelectedItem;
            // The index is captured before deletion because removing the item changes the list's
            // selection. Example: with 3 items and index 2 deleted, Count becomes 2, and since 2
            // <= 2 index 1 is selected. Deleting the only item gives Count - 1 = -1, which clears
            // the selection.
            int selectedIndex = ctrlSessionsList.SelectedIndex;
            if (session != null && !(null == project))
            {
                string question = UsabilityStudio.Properties.Resources.QuestionDeleteTest;
                question = question.Replace("{%1}", session.Name);
                ConfirmDialog dialog = new UsabilityStudio.ConfirmDialog();
                dialog.WindowTitle = UsabilityStudio.Properties.Resources.TextUsabilityStudio;
                dialog.Question = question;
                dialog.Owner = this;
                dialog.ShowDialog();
                if (true == dialog.IsYes)
                {
                    // As with recording, the preview is closed before the session's files are
                    // removed.
                    ClosePreview();
                    DeleteTestFiles(project, session, true);
                    if (-1 < selectedIndex)
                    {
                        if (ctrlSessionsList.Items.Count <= selectedIndex)
                            ctrlSessionsList.SelectedIndex = (ctrlSessionsList.Items.Count - 1);
                        else
                            ctrlSessionsList.SelectedIndex = selectedIndex;
                    }
                }
                // Runs whether or not the user confirmed. RefreshSelection re-reads both lists so
                // that SelectedProject and CurrentRecording no longer hold a deleted session.
                System.Windows.Input.Keyboard.Focus(ctrlSessionsList);
                RefreshSelection();
            }
        }
        /// <summary>
        /// The return after Shutdown is needed because Shutdown does not end this handler, and the
        /// database and settings work below would otherwise still run.
        /// </summary>
        private void OnOpenClick(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            if (false == licenseInfo.IsRegistered && false == IsLicenseValid())
            {
                RegistrationWindow licenseWindow;
                licenseWindow = new UsabilityStudio.RegistrationWindow();
                licenseWindow.Owner = this;
                licenseWindow.ShowDialog();
                if (false == licenseInfo.IsRegistered && false == IsLicenseValid())
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
            }
            // The database is closed before the settings dialog because the output folder it lives
            // in may change there.
            Db.Close();
            SettingsWindow settingsWindow = new UsabilityStudio.SettingsWindow();
            settingsWindow.Owner = this;
            settingsWindow.Paths = Paths;
            // The dialog result is not checked, so the settings are saved and the paths rebuilt
            // however the window was closed.
            settingsWindow.ShowDialog();
            SaveRegistration();
            UpdateSessionPaths();
            // The database is reopened from the current output folder only if its file exists
            // there. Otherwise Db stays closed.
            if (true == System.IO.File.Exists(Paths.OutputFolder + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("Gn9NIx0YflRiIvmjq+Zylg==")))
                Db.OpenDatabase(Paths.OutputFolder + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("Gn9NIx0YflRiIvmjq+Zylg=="));
        }
        /// <summary>
        /// Rebuilds both data paths of every session in every project from the current
        /// OutputFolder. OutputFolder is joined by plain concatenation, so it must end with a
        /// separator. Example: OutputFolder "C:\Out\", project folder "P1" and session folder "S1"
        /// give "C:\Out\P1\S1\bin.e" and "C:\Out\P1\S1\bin.d".
        /// </summary>
        private void UpdateSessionPaths()
        {
            foreach (Project project in AppState.allProjects)
            {
                foreach (Session session in project.Sessions)
                {
                    session.EventsFilePath = Paths.OutputFolder +
                        project.FolderName + "\\" +
                        session.FolderName + "\\bin.e";
                    session.DataFilePath = Paths.OutputFolder +
                        project.FolderName + "\\" +
                        session.FolderName + "\\bin.d";
                }
            }
        }
        private void OnWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The DataContext is set before any registration dialog, so bindings are in place even
            // while that dialog is open.
            this.DataContext = AppState;
            if (false == licenseInfo.IsRegistered)
            {
                if (false == IsLicenseValid())
                {
                    RegistrationWindow licenseWindow;
                    licenseWindow = new UsabilityStudio.RegistrationWindow();
                    licenseWindow.Owner = this;
                    licenseWindow.ShowDialog();
                }
                // Checked again after the dialog, or straight away if IsLicenseValid already
                // passed. Nothing follows in this handler, so no return is needed after Shutdown.
                if (false == licenseInfo.IsRegistered && false == IsLicenseValid())
                    System.Windows.Application.Current.Shutdown();
            }
        }
        /// <summary>
        /// Each value is null when its list has no selection.
        /// </summary>
        public void RefreshSelection()
        {
            SelectedProject = (Project)(projectsList.SelectedItem);
            CurrentRecording = (Session)(ctrlSessionsList.SelectedItem);
        }
        /// <summary>
        /// Project items follow SelectedProject. Session items need CurrentRecording. Help and
        /// full-screen items also need CurrentRecording.HasRecording, whereas copy, delete and edit
        /// need only a selected session.
        /// </summary>
        private void UpdateMenuState()
        {
            SelectedProject = (Project)(projectsList.SelectedItem);
            CurrentRecording = (Session)(ctrlSessionsList.SelectedItem);
            if (null == SelectedProject)
            {
                menuItemEditProject.IsEnabled = false;
                menuItemDeleteProject.IsEnabled = false;
            }
            else
            {
                menuItemEditProject.IsEnabled = true;
                menuItemDeleteProject.IsEnabled = true;
            }
            if (null == CurrentRecording)
            {
                menuItemCopySession.IsEnabled = false;
                menuItemDeleteTest.IsEnabled = false;
                menuItemEditTest.IsEnabled = false;
                menuItemHelpMenu.IsEnabled = false;
                menuItemFullScreen.IsEnabled = false;
                menuItemEditSession.IsEnabled = false;
                contextMenuSessionsEdit.IsEnabled = false;
                contextMenuCopySession.IsEnabled = false;
                contextMenuHelp.IsEnabled = false;
                contextMenuFullScreen.IsEnabled = false;
            }
            else
            {
                menuItemCopySession.IsEnabled = true;
                menuItemDeleteTest.IsEnabled = true;
                menuItemEditTest.IsEnabled = true;
                menuItemEditSession.IsEnabled = true;
                contextMenuSessionsEdit.IsEnabled = true;
                contextMenuCopySession.IsEnabled = true;
                if (true == CurrentRecording.HasRecording)
                {
                    contextMenuHelp.IsEnabled = true;
                    contextMenuFullScreen.IsEnabled = true;
                    menuItemHelpMenu.IsEnabled = true;
                    menuItemFullScreen.IsEnabled = true;
                }
                else
                {
                    contextMenuHelp.IsEnabled = false;
                    contextMenuFullScreen.IsEnabled = false;
                    menuItemHelpMenu.IsEnabled = false;
                    menuItemFullScreen.IsEnabled = false;
                }
            }
        }
        /// <summary>
        /// Reads only the first line of the settings file, as UTF-16 (Encoding.Unicode), and hands
        /// it to Paths.ParseSettings. A missing file, or an empty or absent first line, leaves
        /// Paths unchanged. The folder is created even when only loading.
        /// </summary>
        private void LoadRegistration()
        {
            string settingsFolder =
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("og3SuK3nakj5nUbmDpfwSKqZ30Sxoarg");
            if (false == System.IO.Directory.Exists(settingsFolder))
                System.IO.Directory.CreateDirectory(settingsFolder);
            string settingsFile = settingsFolder + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("yfC+wtR2qlM=");
            if (true == System.IO.File.Exists(settingsFile))
            {
                System.IO.StreamReader reader = new System.IO.StreamReader(settingsFile, System.Text.Encoding.Unicode);
                string line = reader.ReadLine();
                reader.Close();
                if ("" != line && null != line)
                    Paths.ParseSettings(line);
            }
        }
        /// <summary>
        /// Uses the same folder and file name as LoadRegistration, and the two must stay identical
        /// for saved settings to be found. The file is overwritten (append is false) with one line
        /// from ToSettingsString, in the same UTF-16 encoding the reader expects.
        /// </summary>
        private void SaveRegistration()
        {
            string settingsFolder =
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("og3SuK3nakj5nUbmDpfwSKqZ30Sxoarg");
            if (false == System.IO.Directory.Exists(settingsFolder))
                System.IO.Directory.CreateDirectory(settingsFolder);
            string settingsFile = settingsFolder + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("yfC+wtR2qlM=");
            System.IO.StreamWriter writer = new System.IO.StreamWriter(settingsFile, false, System.Text.Encoding.Unicode);
            writer.WriteLine(Paths.ToSettingsString());
            writer.Close();
        }
        private void OnRunClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (false == licenseInfo.IsRegistered && false == IsLicenseValid())
            {
                RegistrationWindow licenseWindow;
                licenseWindow = new UsabilityStudio.RegistrationWindow();
                licenseWindow.Owner = this;
                licenseWindow.ShowDialog();
                if (false == licenseInfo.IsRegistered && false == IsLicenseValid())
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
            }
            // The button's current text is compared with the Stop resource string, so the mode
            // rides on the displayed label.
            if (UsabilityStudio.Properties.Resources.ButtonStop == (string)(buttonRecord.Content))
            {
                StopRecording();
            }
            else
            {
                // With nothing selected, a project and then a session are created and the handler
                // calls itself. The recursive call reaches the else branches because both
                // selections are then set. Each step returns if the user cancels and the selection
                // stays null.
                if (null == projectsList.SelectedItem)
                {
                    OnNewProjectClick(sender, e);
                    if (null == projectsList.SelectedItem)
                        return;
                    OnNewTestClick(sender, e);
                    if (null == ctrlSessionsList.SelectedItem)
                        return;
                    OnRunClick(sender, e);
                }
                else
                {
                    if (null == ctrlSessionsList.SelectedItem)
                    {
                        OnNewTestClick(sender, e);
                        if (null == ctrlSessionsList.SelectedItem)
                            return;
                        OnRunClick(sender, e);
                    }
                    else
                    {
                        Session session = (Session)ctrlSessionsList.SelectedItem;
                        // Replacing an existing recording needs confirmation. A No answer returns
                        // before anything is changed.
                        if (true == session.HasRecording)
                        {
                            string question = UsabilityStudio.Properties.Resources.QuestionReplaceSession;
                            question = question.Replace("{%1}", session.Name);
                            if (MessageBoxResult.No == System.Windows.MessageBox.Show(this, question, UsabilityStudio.Properties.Resources.TextUsabilityStudio, MessageBoxButton.YesNo, MessageBoxImage.Question))
                            {
                                return;
                            }
                        }
                        // The recorder writes the session's files, which the preview must let go.
                        ClosePreview();
                        // The key is opened writable and created if absent. If both attempts yield
                        // null, the registry writes are skipped but the recorder is still
                        // launched.
                        registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("AHkuRMP9X2KiDdK4redqSPmdRuYOl/BIGUckK7/nar0lHg1wL0PYxQ=="), true);
                        if (null == registryKey)
                            registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("AHkuRMP9X2KiDdK4redqSPmdRuYOl/BIGUckK7/nar0lHg1wL0PYxQ=="), RegistryKeyPermissionCheck.ReadWriteSubTree);
                        if (null != registryKey)
                        {
                            string untitledText = UsabilityStudio.Properties.Resources.TextUntitled;
                            // Lowercase hex MD5 of the Untitled text, encoded with
                            // Encoding.Default (the system ANSI code page). Each byte becomes two
                            // digits, for example 0x0A becomes "0a", giving 32 characters.
                            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                            byte[] hash = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(untitledText));
                            System.Text.StringBuilder hashText = new System.Text.StringBuilder();
                            for (int index = 0; index < hash.Length; index++)
                                hashText.Append(hash[index].ToString("x2"));
                            // Passing false lets the delete skip values that do not exist instead
                            // of throwing.
                            registryKey.DeleteValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("4CHCbL9lLHA="), false);
                            registryKey.DeleteValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("w7jWfrxLCwc="), false);
                            registryKey.DeleteValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("l1FNqv7Vcyc="), false);
                            registryKey.DeleteValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("tt5hg7vj1uo="), false);
                            registryKey.DeleteValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("xv0zMUbFQRM="), false);
                            registryKey.DeleteValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("yo16DkTxHjM="), false);
                            registryKey.DeleteValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("2qU9HcfJfeg="), false);
                            registryKey.DeleteValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("fZg/68BG+Mg="), false);
                            registryKey.DeleteValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("YbV0LQcOwl0="), false);
                            // Each task description is followed by a semicolon, for example
                            // "Login;Search;". The result is an empty string when there are no
                            // tasks.
                            string taskList = "";
                            if (null != ctrlSessionsList.SelectedItem)
                            {
                                Session selectedSession = (Session)ctrlSessionsList.SelectedItem;
                                foreach (SessionFile file in selectedSession.Tasks)
                                    taskList += file.Description + ";";
                            }
                            System.Random random;
                            random = new System.Random();
                            RegistrationInfo registration;
                            registration = new RegistrationInfo();
                            int marker;
                            // Random.Next() is non-negative, so the marker starts in 70..97. It is
                            // then made odd when a registration is present and even otherwise,
                            // which can raise it to 98. Example: Next() returning 100 gives 100 %
                            // 28 = 16, so 86. That becomes 87 when registered and stays 86 when
                            // not.
                            marker = 70 + random.Next() % 28;
                            // A registration counts only when name, email and product key are all
                            // non-null and non-empty.
                            if ("" != registration.RegisteredName &&
                                "" != registration.RegisteredEmail &&
                                "" != registration.ProductKey &&
                                null != registration.RegisteredName &&
                                null != registration.RegisteredEmail &&
                                null != registration.ProductKey)
                            {
                                if (0 == marker % 2)
                                    marker++;
                            }
                            else if (0 != marker % 2)
                                marker++;
                            // Numbers are stored as strings through ToString, while the last three
                            // values are written as DWORD integers.
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("4CHCbL9lLHA="), Paths.FileName);
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("w7jWfrxLCwc="), Paths.Suffix);
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("l1FNqv7Vcyc="), Paths.CodecName);
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("tt5hg7vj1uo="), Paths.FrameRate.ToString());
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("rcwNL3YYo4g="), Paths.Width.ToString());
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("IsmrvHH+pMU="), Paths.Height.ToString());
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("yo16DkTxHjM="), hashText.ToString());
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("2qU9HcfJfeg="), taskList);
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("fZg/68BG+Mg="), 1, RegistryValueKind.DWord);
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("1xdx6oYkNkk="), 0, RegistryValueKind.DWord);
                            registryKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("YbV0LQcOwl0="), marker, RegistryValueKind.DWord);
                        }
                        // Focus moves to the task list before the recorder starts.
                        listOfTasks.Focus();
                        processRecExe = new System.Diagnostics.Process();
                        // The executable path joins ExecutableDirectory and a file name by
                        // concatenation, so the directory must end with a separator.
                        processRecExe.StartInfo.FileName = Paths.ExecutableDirectory + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("z6dWy4fyRmNiIvmjq+Zylg==");
                        processRecExe.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                        // Switching the button text to ButtonStop is what routes the next click to
                        // StopRecording through the comparison at the top of this handler. If the
                        // process fails to start, the error is shown and StopRecording restores the
                        // idle state.
                        bool started = false;
                        // Start can throw, for example when the file is missing. The message is
                        // shown and started stays false.
                        try
                        {
                            started = processRecExe.Start();
                        }
                        catch (Exception ex)
                        {
                            System.Windows.MessageBox.Show(this, ex.Message, UsabilityStudio.Properties.Resources.TextUsabilityStudio, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        if (true == started)
                        {
                            // The window hides, the tray icon appears and Timer starts, and these
                            // run only after a successful launch.
                            Hide();
                            trayIcon.Visible = true;
                            Timer.Start();
                            buttonRecord.Content = UsabilityStudio.Properties.Resources.ButtonStop;
                        }
                        else
                            StopRecording();
                    }
                }
            }
        }
    }
}
