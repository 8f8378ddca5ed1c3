using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using UsabilityStudio.Classes;

namespace UsabilityStudio
{
    /// <summary>
    /// There are all events that are invoked by UI components belong to the MainWindow.xaml
    /// and that has impact on the all application    
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Polls values the recorder writes to the registry; a value that is not an int throws, and
        /// the timer then stops instead of failing every tick.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (null != registryKey)
                {
                    object recorderWindow = registryKey.GetValue("horw");
                    object recorderState = registryKey.GetValue("rps");
                    if (null != recorderWindow && null != recorderState)
                    {
                        hwndRecExe = (int)recorderWindow;
                        int state = (int)recorderState;
                        // State 0 or a zero window handle triggers CheckRecorderState.
                        if (state == 0 || 0 == hwndRecExe) CheckRecorderState();
                    }
                }
            }
            catch (Exception)
            {
                (sender as System.Windows.Threading.DispatcherTimer).Stop();
            }
        }

        private void MediaPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (null != CurrentRecording)
            {
                // Saved only when the player's duration differs, so opening a session does not
                // rewrite the projects file each time.
                int previousDuration = CurrentRecording.Duration;
                CurrentRecording.Duration = (int)MediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds;
                if (previousDuration != CurrentRecording.Duration)
                {
                    sliderPosition.Maximum = CurrentRecording.Duration;
                    UpdateTimeLabel();
                    SaveProjects();
                    ctrlSessionsList.Items.Refresh();
                    DTimer_Tick(sender, e);
                }
            }
        }

        /// <summary>
        /// Folder names are "id - name": "12 - Login" gives id 12 and name "Login". A name without
        /// " - " gets id -1; "Login - retry" gives id "Login" and name "retry".
        /// </summary>
        private void RenameProjectFolders(Project project)
        {
            // 1) Request to get current folders with names
            string[] names =
                System.IO.Directory.GetDirectories(Paths.OutputFolder + project.FolderName);
            // Sorted, so folders are matched and new ids handed out in name order.
            Array.Sort(names);

            foreach (String projDir in names)
            {
                String prjDir = projDir;
                prjDir = Path.GetFileName(prjDir);
                prjDir = prjDir.Replace(" - ", "|");
                if (!prjDir.Contains("|")) prjDir = "-1|" + prjDir;

                String[] splitField = prjDir.Split('|');
                // Everything after the first separator is the name: "3 - A - B" gives "A - B".
                splitField[1] = prjDir.Substring(splitField[0].Length + 1).Replace("|", " - ");
                String saveRealNameBeforeLimitUpTo20Char = splitField[1];
                // Names are compared on their first 20 characters, trimmed; the full name is kept
                // to find the folder on disk.
                if (20 < splitField[1].Length) splitField[1] = splitField[1].Substring(0, 20);

                if (2 <= splitField.Length)
                {
                    // 2) Try to found record by name.    
                    bool fFoundFolder = false;
                    foreach (Session v in project.Sessions)
                    {
                        String compareName = (20 <= v.Name.Length) ? v.Name.Substring(0, 20).Trim() : v.Name.Trim();

                        if (compareName != splitField[1].Trim()) continue;
                        // A record matches only when both name and id agree.
                        if (v.Id.ToString() != splitField[0].Trim()) continue;

                        fFoundFolder = true;
                        break;
                    }
                    if (!fFoundFolder)
                    {
                        // 3) Add record if not
                        int lowestFolderId = IdHelper.NextSessionId(AppState.allProjects);

                        String name = Paths.OutputFolder + project.FolderName + @"\" + lowestFolderId.ToString() + " - " + splitField[1].Trim();

                        String originalFileName = "";
                        // Id -1 marks a folder that had no id, so its name on disk is the bare
                        // name.
                        if ("-1" == splitField[0].Trim())
                            originalFileName = Paths.OutputFolder + project.FolderName + @"\" + saveRealNameBeforeLimitUpTo20Char;
                        else
                            originalFileName = Paths.OutputFolder + project.FolderName + @"\" + splitField[0].Trim() + " - " + saveRealNameBeforeLimitUpTo20Char;

                        // The id is raised past any folder already using that name.
                        while (Directory.Exists(name))
                        {
                            lowestFolderId++;
                            name = Paths.OutputFolder + project.FolderName + @"\" + lowestFolderId.ToString() + " - " + splitField[1].Trim();
                        }

                        if (name != originalFileName)
                        {
                            // A folder that cannot be renamed gets no record, so none points
                            // to a folder that is not there.
                            try
                            {
                                Directory.Move(originalFileName, name);
                            }
                            catch (Exception) { continue; }
                        }

                        // The record gets the name cut to 20 characters, matching the new folder
                        // name.
                        IdHelper.CreateSession(Paths, project, lowestFolderId, splitField[1].Trim(), "");
                    }
                }
            }
        }

        private void RenameAllProjects()
        {
            String[] splitField;
            String[] projects = System.IO.Directory.GetDirectories(Paths.OutputFolder);
            Array.Sort(projects);

            foreach (String dir in projects)
            {
                String folderName = dir;
                folderName = Path.GetFileName(folderName);
                folderName = folderName.Replace(" - ", "|");
                if (!folderName.Contains("|")) folderName = "-1|" + folderName;

                splitField = folderName.Split('|');
                splitField[1] = folderName.Substring(splitField[0].Length + 1).Replace("|", " - ");
                String originalPrName = splitField[1];
                if (20 < splitField[1].Length) splitField[1] = splitField[1].Substring(0, 20);

                if (2 > splitField.Length) continue;

                Project found = null;
                foreach (Project prs in AppState.allProjects)
                {
                    String compareName = (20 <= prs.Name.Length) ? prs.Name.Substring(0, 20).Trim() : prs.Name.Trim();
                    if (compareName != splitField[1].Trim()) continue;
                    if (prs.Id.ToString() != splitField[0].Trim()) continue;
                    found = prs;
                    break;
                }

                if (null == found)
                {
                    int counter = IdHelper.NextProjectId(AppState.allProjects);
                    String name = Paths.OutputFolder + counter.ToString() + " - " + splitField[1].Trim();
                    String originalFileName = "";

                    if ("-1" == splitField[0].Trim()) originalFileName = Paths.OutputFolder + originalPrName;
                    else originalFileName = Paths.OutputFolder + splitField[0].Trim() + " - " + originalPrName;

                    while (Directory.Exists(name))
                    {
                        counter++;
                        name = Paths.OutputFolder + counter.ToString() + " - " + splitField[1].Trim();
                    }

                    if (name != originalFileName)
                    {
                        // As for sessions: a folder that cannot be renamed gets no record.
                        try
                        {
                            Directory.Move(originalFileName, name);
                        }
                        catch (Exception) { continue; }
                    }
                    IdHelper.CreateProject(Paths, AppState.allProjects, counter, splitField[1].Trim(), "");
                }
            }

            // Sessions are handled after all projects, so every project folder has its record
            // first.
            foreach (Project prj in AppState.allProjects)
                RenameProjectFolders(prj);
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        private void CheckForUpdate(object sender, DoWorkEventArgs e)
        {
            // Runs as a background worker's DoWork; only WebException is caught here, so other
            // exceptions reach RunWorkerCompletedEventArgs.Error.
            UpdateCheckArgs version = (UpdateCheckArgs)e.Argument;
            RegistrationInfo registration = new RegistrationInfo();
            string hardwareId = RegistrationInfo.EncodeHardwareId(RegistrationInfo.hardwareInfo(), Encoding.UTF8);
            WebClient webClientInstance = new WebClient();
            webClientInstance.Headers.Add(DiagnosticsHelper.Decrypt("GSoXxmyhZ0+uApHh3RmyrA=="), DiagnosticsHelper.Decrypt("KNfif4zK/jspWoIzRnY+nA=="));
            byte[] response = null;
            try
            {
                if (version.status)
                    response = webClientInstance.DownloadData
                        ($"{DiagnosticsHelper.Decrypt("7kMuIK6G51rdD4PGN9XSBdWCSaJLaO+u5yBYFB0DZ9SHpqkARrZjogAMLVFwm6Or")}{version.version}{DiagnosticsHelper.Decrypt("Ohm1r8wHmuk=")}{hardwareId}{DiagnosticsHelper.Decrypt("5W4hAebkN9o=")}{registration.MachineKey}{DiagnosticsHelper.Decrypt("/KOwjzHqUuk=")}");
                else
                    response = webClientInstance.DownloadData
                        ($"{DiagnosticsHelper.Decrypt("7kMuIK6G51rdD4PGN9XSBdWCSaJLaO+u5yBYFB0DZ9RdlNNqmonZJQAMLVFwm6Or")}{version.version}{DiagnosticsHelper.Decrypt("Ohm1r8wHmuk=")}{hardwareId}{DiagnosticsHelper.Decrypt("uZUQ//p2puBiIvmjq+Zylg==")}");

                if (null != response)
                {
                    var sb = new StringBuilder();
                    for (int i = 0; i < response.Length; i++)
                        sb.Append(((char)response[i]).ToString());

                    var serverVersion = sb.ToString();
                    Assembly assembly = Assembly.Load(DiagnosticsHelper.Decrypt("ClIYIQla6+n6kcJ82R3/tQ=="));
                    Version localVersion = AssemblyName.GetAssemblyName(assembly.Location).Version;

                    // Any difference counts as an update, older or newer.
                    e.Result = serverVersion != localVersion.ToString();

                    if ((bool)e.Result == false) return;

                    string sTempFolderPath = Environment.GetEnvironmentVariable("TEMP") + DiagnosticsHelper.Decrypt("og3SuK3nakj5nUbmDpfwSFzJlUuidv+r");
                    string sDownloadPathFile = Environment.GetEnvironmentVariable("TEMP") + DiagnosticsHelper.Decrypt("og3SuK3nakj5nUbmDpfwSOJvLxNNwQUPNHAf6gb5TzhiIvmjq+Zylg==");
                    string sDownloadPathLoader = Environment.GetEnvironmentVariable("TEMP") + DiagnosticsHelper.Decrypt("og3SuK3nakj5nUbmDpfwSOJvLxNNwQUPy2x+GXiBWYk=");

                    try
                    {
                        if (!Directory.Exists(sTempFolderPath)) //Pokud neexistuje vytvori se folder pro updatovani
                            Directory.CreateDirectory(sTempFolderPath);

                        File.Delete(sDownloadPathLoader); //Pokud stara verze tohoto Loader slazana jest, tak ja smaza
                        File.Delete(sDownloadPathFile); //Pokud stara verze tohoto Loader slazana jest, tak ja smaza
                    }
                    catch (Exception) { } //Pokud nebude soubor dostupne, tak se proste tise precenka a pokracuje se dale

                    // Downloaded under a temporary name, then renamed to the loader name.
                    webClientInstance.DownloadFile(DiagnosticsHelper.Decrypt("7kMuIK6G51rdD4PGN9XSBYCpJiQYj7fRfLPM8f9k/zgZIIUneKPo/A==") + serverVersion + DiagnosticsHelper.Decrypt("TpQiVdiGZg4="), sDownloadPathFile);
                    // Only the file just downloaded is registered: when it cannot take the loader's
                    // name (an old loader that could not be deleted still has it), nothing is.
                    try
                    {
                        File.Move(sDownloadPathFile, sDownloadPathLoader); //Prejmenovani stahovaneho souboru na implicitni Loader jmeno
                    }
                    catch (Exception) { return; }

                    // The registry value points to the loader path.
                    if (File.Exists(sDownloadPathLoader))
                    {
                        RegistryKey rkey = Registry.CurrentUser.OpenSubKey(DiagnosticsHelper.Decrypt("Vjrhx8+0x3KiDdK4redqSPmdRuYOl/BIXMmVS6J2/6s="), true);
                        if (null == rkey) rkey = Registry.CurrentUser.CreateSubKey(DiagnosticsHelper.Decrypt("Vjrhx8+0x3KiDdK4redqSPmdRuYOl/BIXMmVS6J2/6s="), RegistryKeyPermissionCheck.ReadWriteSubTree);
                        rkey.SetValue(DiagnosticsHelper.Decrypt("q7YnttuSlCI="), sDownloadPathLoader);//Nastavi hodnotu daneho klucu na umisteni stahovaneho Loader slouzi k dalsimu updatovani - callback
                        rkey.Close();
                    }
                }
            }
            catch (WebException)
            {

            }
        }

        /// <summary>
        /// Saves all projects into the projects file, keeping a copy of the previous one.
        /// </summary>
        public void SaveProjects()
        {
            // Nothing is written until AppState.isReady is set.
            if (!AppState.isReady) return;

            String folder = Paths.OutputFolder;

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            folder = folder + DiagnosticsHelper.Decrypt("oTSvPZQKINcMBufx3Ix30Q==");

            String fileCopy = folder + DiagnosticsHelper.Decrypt("yagZUJIjWEU=");

            // The previous file becomes the copy, so one earlier version is kept.
            if (File.Exists(fileCopy)) File.Delete(fileCopy);
            if (File.Exists(folder)) File.Move(folder, fileCopy);
            if (File.Exists(folder)) File.Delete(folder);

            string output = JsonConvert.SerializeObject(AppState.allProjects);
            // Written whole in UTF-8; if writing fails, the copy still holds the earlier version.
            StreamWriter sw = new StreamWriter(folder, false, Encoding.UTF8);
            try
            {
                sw.Write(output);
            }
            finally
            {
                sw.Close();
            }
        }

        /// <summary>
        /// Loads all projects from the projects file.    
        /// </summary>
        private void LoadProjects()
        {
            string folder = Paths.OutputFolder;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            folder = folder + DiagnosticsHelper.Decrypt("oTSvPZQKINcMBufx3Ix30Q==");

            if (File.Exists(folder))
            {
                StreamReader sr = new StreamReader(folder, Encoding.UTF8);
                String content = sr.ReadToEnd();
                sr.Close();

                // Text replacements run on the raw JSON before it is deserialised.
                content = content.Replace(DiagnosticsHelper.Decrypt("uWcK+dXgvUhyAFefEMZGQQ=="), DiagnosticsHelper.Decrypt("2lOhAmeZ3HtgtaAZw7MIXIwV/lPWVWrZahQT2b7bG0qYVML72jor4w=="));
                content = content.Replace(DiagnosticsHelper.Decrypt("MD96sZZBL3HzdWqDnacjsQ=="), DiagnosticsHelper.Decrypt("7peoa7LbKY/IiRqqiAZx7c3+2N5c+HOl4RuBlmrJ9VOSERnnTl/fiw=="));
                content = content.Replace(DiagnosticsHelper.Decrypt("INqxeqY+HLq316TLOmUJr/Ap7KXMUv0zkdg+qqf91m+YVML72jor4w=="), DiagnosticsHelper.Decrypt("u8PkKzETChDWU5CHWRl8vCZcMjmbGeI+4Q0k+zJBAx2hg1y3uHDZXA=="));
                content = content.Replace(DiagnosticsHelper.Decrypt("2Tw7p7Qn7Gf1IuWWbVRbTA=="), DiagnosticsHelper.Decrypt("ygH58o6vYWkK2+RB0mWO/WoCNsc/aqZ3q32PT9U++aExUkHSLEL0Lg=="));
                content = content.Replace(DiagnosticsHelper.Decrypt("vF/8mcdWZ3doz1bhBFLhic4k6mXGxGbY"), DiagnosticsHelper.Decrypt("Pl4r6dQgA+RnPN0zySl+jvmwRfDPSAbu0awPjUVMSvyhg1y3uHDZXA=="));

                // Replaces the whole collection; the data and events paths are rebuilt from folder
                // names below, not taken from the file.
                AppState.allProjects = JsonConvert.DeserializeObject<ObservableCollection<Project>>(content);

                foreach (Project p in AppState.allProjects)
                {
                    foreach (Session v in p.Sessions)
                    {
                        v.DataFilePath = Paths.OutputFolder + p.FolderName + @"\" + v.FolderName + @"\bin.d";
                        v.EventsFilePath = Paths.OutputFolder + p.FolderName + @"\" + v.FolderName + @"\bin.e";
                    }
                }
            }
        }

        private void ArrangeProjectFolders()
        {
            // The loop changes the process's current directory, so it is restored afterwards.
            string sSaveCurrentDir = Directory.GetCurrentDirectory();
            foreach (Project prj in AppState.allProjects)
            {
                string srcProject = Paths.OutputFolder + prj.Name;
                try
                {
                    // Only a folder still named after the bare project name is moved, and only
                    // when the target folder does not exist.
                    if (!Directory.Exists(srcProject)) continue;

                    string dstProject = Paths.OutputFolder + prj.FolderName + @"\";
                    if (!Directory.Exists(dstProject))
                    {
                        Directory.Move(srcProject, dstProject);
                        foreach (Session v in prj.Sessions)
                        {
                            Directory.SetCurrentDirectory(dstProject);

                            // Relative names resolve against the project folder set as current
                            // directory.
                            if (Directory.Exists(v.Name))
                            {
                                if (!Directory.Exists(v.FolderName))
                                    Directory.Move(v.Name, v.FolderName);
                            }

                            string currentVideoFolder = Paths.OutputFolder + DiagnosticsHelper.Decrypt("/Kd2bJrbKK4=") + prj.FolderName + DiagnosticsHelper.Decrypt("/Kd2bJrbKK4=") + v.FolderName + DiagnosticsHelper.Decrypt("/Kd2bJrbKK4=");
                            if (Directory.Exists(currentVideoFolder))
                            {
                                if (File.Exists(currentVideoFolder + DiagnosticsHelper.Decrypt("dqJ5t+OiDqw="))) v.EventsFilePath = currentVideoFolder + DiagnosticsHelper.Decrypt("dqJ5t+OiDqw=");
                                if (File.Exists(currentVideoFolder + DiagnosticsHelper.Decrypt("kxWc/NsOEdQ="))) v.DataFilePath = currentVideoFolder + DiagnosticsHelper.Decrypt("kxWc/NsOEdQ=");
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            Directory.SetCurrentDirectory(sSaveCurrentDir);
        }

        private void ReloadData()
        {
            // Projects come first, since the later loads attach to them; folders are arranged
            // after all records exist.
            AppState.allProjects.Clear();
            LoadFromDatabase();
            LoadTests();
            LoadTestees();
            LoadSessionItems();
            LoadTestTasks();
            ArrangeProjectFolders();
        }

        private void LoadFromDatabase()
        {
            string folder = Paths.OutputFolder;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            folder = folder + DiagnosticsHelper.Decrypt("/+NZGk+g80Y=");
            if (!File.Exists(folder)) return;

            Db.OpenDatabase(folder);

            DataTable dt = Db.ExecuteSqlSelect(DiagnosticsHelper.Decrypt("ewM+x/zd80V7Cvm8KAHuVVrZkE3A3a7Z"));

            if (null == dt) return;
            if (dt.Rows.Count <= 0) return;

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Project proj = new Project();

                // For an Int32 column the hash code is the value itself.
                proj.Id = dt.Rows[i].ItemArray[0].GetHashCode();
                // Names and descriptions are stored through EncodeTokens.
                proj.Name = IdHelper.EncodeTokens(dt.Rows[i].ItemArray[1].ToString());
                proj.Description = IdHelper.EncodeTokens(dt.Rows[i].ItemArray[2].ToString());

                AppState.allProjects.Add(proj);
            }
        }
    }
}
