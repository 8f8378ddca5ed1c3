/*
 * Sets up the main window at start-up and holds the state that the rest of the window's code
 * shares. The constructor runs in a fixed order: an optional handover to an updater copied to the
 * temp folder, which ends the application; a registry flag and generated-key setup; the activation
 * panels; the tray icon and timers; loading or seeding of projects; and a background update check.
 * The public properties expose the project data, timer, path settings and database, so other code
 * reaches the same instances the constructor fills.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using UsabilityStudio.Classes;
using Controls = System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace UsabilityStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built fresh in the constructor. Its Status feeds the update check, and its name, email
        /// and product key decide whether the activation UI shows.
        /// </summary>
        private RegistrationInfo licenseInfo;

        /// <summary>
        /// Declares the user32 SendMessage entry point, with the window handle and both message
        /// parameters passed as int.
        /// </summary>
        [DllImport("user32", EntryPoint = "SendMessage")]
        private static extern bool SendMessage(int hWnd, uint wMsg, int wParam, int lParam);

        public AppData AppState
        {
            get { return projectData; }
            set { projectData = value; }
        }

        public DispatcherTimer Timer
        {
            get { return _timer; }
            set { _timer = value; }
        }

        /// <summary>
        /// Returns the text unchanged, so callers get no translation.
        /// </summary>
        private string Localize(string text)
        {
            return text;
        }

        public CodecSettings Paths
        {
            get { return pathSettings; }
            set { pathSettings = value; }
        }

        public SQLiteDb Db
        {
            get { return db; }
            set { db = value; }
        }

        /// <summary>
        /// Shared by the tray's show item and a tray double-click: it brings the window back and
        /// hides the tray icon.
        /// </summary>
        private void ShowMainWindow(object sender, EventArgs e)
        {
            Show();
            trayIcon.Visible = false;
        }

        private void StopRecordingMenuClick(object sender, EventArgs e)
        {
            StopRecording();
        }

        /// <summary>
        /// Values above 15 are reduced modulo 15, so 20 gives 5 ('5') and 16 gives 1 ('1').
        /// Negative input falls through to "f".
        /// </summary>
        public string ToHexDigit(int value)
        {
            if (value > 15) value %= 15;
            if (value >= 0 && value <= 15)
                return "0123456789abcdef"[value].ToString();
            return "f";
        }

        /// <summary>
        /// Backs AppState; the constructor fills allProjects and allTestees through it.
        /// </summary>
        private AppData projectData = new AppData();
        /// <summary>
        /// Wired to DTimer_Tick at 200 ms in the constructor but not started there.
        /// </summary>
        private DispatcherTimer playbackTimer = new DispatcherTimer();
        public Session CurrentRecording = null;
        public Project SelectedProject = null;
        private int hwndRecExe = 0;
        private Process processRecExe = null;
        private RegistryKey registryKey = null;
        private ScreenGrabber screenGrabber = new ScreenGrabber();
        private AviFile sessionWriter = new AviFile();
        /// <summary>
        /// Backs Timer; it is wired to Timer_Tick at a 3 second interval and not started in the
        /// constructor.
        /// </summary>
        private DispatcherTimer _timer = new DispatcherTimer();
        private Forms.NotifyIcon trayIcon = null;
        private Forms.ContextMenu trayContextMenu = new Forms.ContextMenu();
        /// <summary>
        /// Supplies ExecutableDirectory and OutputFolder, which the constructor joins to file names
        /// by plain string concatenation.
        /// </summary>
        private CodecSettings pathSettings = new CodecSettings();

        public MainWindow()
        {
            InitializeComponent();
            // OnTesteesClick hands this collection, which LoadTestees fills, to the testees window.
            Resources["listOfTestees"] = AppState.allTestees;

            // This registry path under HKCU is used both for the updater handover arguments and
            // for the stored generated key.
            string appKeyPath = DiagnosticsHelper.Decrypt("Vjlnm3+4s0NsKgP0lzmaODxxTjJCk/FDVHcIB0P7/0m=");

            string updatePackage = "";
            // The handover happens only when the registry holds a package path, that package file
            // exists, and the updater executable sits in the executable directory.
            if (DiagnosticsHelper.TryReadRegistryValue<string>(RegistryHive.CurrentUser, appKeyPath, DiagnosticsHelper.Decrypt("q7YnttuSlCI="), RegistryValueKind.String, out updatePackage)
                && File.Exists(updatePackage)
                && File.Exists(Paths.ExecutableDirectory + DiagnosticsHelper.Decrypt("d5+YeHQbkKSZIUKwDDNUlw==")))
            {
                string tempFolder = Environment.GetEnvironmentVariable("TEMP") + DiagnosticsHelper.Decrypt("og3SuK3nakj5nUbmDpfwSKqZ30Sxoarg");
                try
                {
                    string updaterPath = tempFolder + DiagnosticsHelper.Decrypt("Nq2HcI5BuRpnbwlb+Ifr6w==");
                    string updaterLibraryPath = tempFolder + DiagnosticsHelper.Decrypt("Y67c+rS97TVNt4/lcfkES8xrblJV9Q8xhiQKik41464=");
                    // Old copies are deleted first because File.Copy without overwrite throws when
                    // the target already exists.
                    if (File.Exists(updaterPath)) File.Delete(updaterPath);
                    if (File.Exists(updaterLibraryPath)) File.Delete(updaterLibraryPath);
                    File.Copy(Paths.ExecutableDirectory + DiagnosticsHelper.Decrypt("d5+YeHQbkKSZIUKwDDNUlw=="), updaterPath);
                    File.Copy(Paths.ExecutableDirectory + DiagnosticsHelper.Decrypt("HWs7O3SYP5xOFKqq5OyP3gUu3wG8kWrSLUAtVTU9H1E="), updaterLibraryPath);
                    // The updater gets the quoted executable directory, then the quoted registry
                    // path, then a fixed suffix.
                    string arguments = "\"" + Paths.ExecutableDirectory + "\" \"" + appKeyPath + "\"" + DiagnosticsHelper.Decrypt("pI1lbBFOkuOAltnddhuWLO2Uo0Io2QIFaH4am+GcwedRL2s7pDKVJP==");
                    Process.Start(updaterPath, arguments);
                    Application.Current.Shutdown();
                    // Only a handover that was made ends the setup here; when it failed, the
                    // window goes on with the setup below.
                    return;
                }
                catch (Exception)
                {
                }
            }

            string settingsKeyPath = DiagnosticsHelper.Decrypt("Vjrhx8+0x3JNFRNbcKolv0Tg6asNSBai");
            string flagName = DiagnosticsHelper.Decrypt("GVHh/aj7CS9+Y3Yx0gvw/A==");
            int storedFlag = 0;
            bool flagExists = DiagnosticsHelper.TryReadRegistryValue<int>(RegistryHive.CurrentUser, settingsKeyPath, flagName, RegistryValueKind.DWord, out storedFlag);
            // An empty machine name opens the local machine's HKCU hive.
            RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.CurrentUser, string.Empty);
            // The subkey is created only when the read failed, so OpenSubKey below finds it. The
            // flag is then written as 0 on every start, whatever it held.
            if (!flagExists)
                baseKey.CreateSubKey(settingsKeyPath).Close();
            RegistryKey settingsKey = baseKey.OpenSubKey(settingsKeyPath, true);
            settingsKey.SetValue(flagName, 0, RegistryValueKind.DWord);
            settingsKey.Close();
            baseKey.Close();

            licenseInfo = new RegistrationInfo();
            bool needsNewKey = false;
            string keyValueName = DiagnosticsHelper.Decrypt("4pi6n0VDIow=");
            // A key is regenerated when the subkey is missing, the value is absent, or its text is
            // not exactly 32 characters. A stored value that is not a string makes the cast throw.
            RegistryKey appKey = Registry.CurrentUser.OpenSubKey(appKeyPath, true);
            if (appKey != null)
            {
                object storedKey = appKey.GetValue(keyValueName);
                if (storedKey == null)
                {
                    needsNewKey = true;
                }
                else
                {
                    string keyText = (string)storedKey;
                    if (keyText.Length != 32) needsNewKey = true;
                }
            }
            else
            {
                needsNewKey = true;
                Registry.CurrentUser.CreateSubKey(appKeyPath);
                appKey = Registry.CurrentUser.OpenSubKey(appKeyPath, true);
            }

            if (needsNewKey)
            {
                licenseInfo.Clear();
                // The key is seeded with the current time text, and then three positions are
                // overwritten with date codes. Indexes 3, 12, 15 and 25 assume the generated key
                // is at least 26 characters long.
                string key = licenseInfo.GenerateKey(DateTime.Now.ToLongTimeString());
                char[] keyChars = key.ToCharArray();
                // In 2013, 2013 - 2010 = 3 gives '3'. A year before 2010 gives a negative value
                // and so 'f'.
                keyChars[12] = ToHexDigit(DateTime.Now.Year - 2010)[0];
                // Example: 5 March gives (3 - 1) * 32 + 5 = 69, padded to "069", so positions 15,
                // 25 and 3 get '0', '6' and '9'. The padding makes dayCode at least three
                // characters, and 31 December gives 383, so it never exceeds three.
                string dayCode = ((DateTime.Now.Month - 1) * 32 + DateTime.Now.Day).ToString();
                if (dayCode.Length == 1) dayCode = "00" + dayCode;
                if (dayCode.Length == 2) dayCode = "0" + dayCode;
                keyChars[15] = dayCode[0];
                keyChars[25] = dayCode[1];
                keyChars[3] = dayCode[2];
                key = new string(keyChars);
                appKey.SetValue(keyValueName, key);
            }

            // Registration is judged from licenseInfo as it stands here, before LoadRegistration
            // runs. The name, email and product key must all be non-null and non-empty.
            bool registered = licenseInfo.RegisteredName != null
                && licenseInfo.RegisteredEmail != null
                && licenseInfo.ProductKey != null
                && "" != licenseInfo.RegisteredName
                && "" != licenseInfo.RegisteredEmail
                && "" != licenseInfo.ProductKey;
            if (registered)
            {
                panelActivation.Visibility = Visibility.Collapsed;
                menuItemActivation.Visibility = Visibility.Collapsed;
            }
            else
            {
                panelActivation.Visibility = Visibility.Visible;
                menuItemActivation.Visibility = Visibility.Visible;
            }

            LoadRegistration();
            SaveRegistration();

            // The tray menu offers showing the window and stopping a recording, in that order.
            Forms.MenuItem showItem = new Forms.MenuItem(Properties.Resources.MenuShowMainWindow, new EventHandler(ShowMainWindow));
            Forms.MenuItem stopItem = new Forms.MenuItem(Properties.Resources.MenuStopRecord, new EventHandler(StopRecordingMenuClick));
            trayContextMenu.MenuItems.Add(showItem);
            trayContextMenu.MenuItems.Add(stopItem);

            trayIcon = new Forms.NotifyIcon();
            trayIcon.BalloonTipText = Properties.Resources.TextBaloonInSystemTray;
            trayIcon.BalloonTipTitle = Properties.Resources.TextUsabilityStudio;
            trayIcon.Text = Properties.Resources.TextUsabilityStudio;
            // The icon is assigned only if its file exists; otherwise the tray icon is created
            // without one.
            string iconPath = Paths.ExecutableDirectory + DiagnosticsHelper.Decrypt("w2HdxoMiUcuKZkKXyp+NW5bFs+QBvSK8");
            if (File.Exists(iconPath))
                trayIcon.Icon = new System.Drawing.Icon(iconPath);
            trayIcon.DoubleClick += new EventHandler(ShowMainWindow);
            trayIcon.ContextMenu = trayContextMenu;

            Timer.Tick += new EventHandler(Timer_Tick);
            Timer.Interval = TimeSpan.FromSeconds(3d);
            playbackTimer.Tick += new EventHandler(DTimer_Tick);
            playbackTimer.Interval = TimeSpan.FromMilliseconds(200d);

            // The output folder is created if needed, and both the database path and the projects
            // path are built from it.
            string databaseFile = Paths.OutputFolder;
            if (!Directory.Exists(databaseFile))
                Directory.CreateDirectory(databaseFile);
            databaseFile += DiagnosticsHelper.Decrypt("/+NZGk+g80Y=");

            string projectsFile = Paths.OutputFolder;
            if (!Directory.Exists(projectsFile))
                Directory.CreateDirectory(projectsFile);
            projectsFile += DiagnosticsHelper.Decrypt("oTSvPZQKINcMBufx3Ix30Q==");

            // A sample project with one test and five tasks is seeded only when neither the
            // projects file nor the database file exists.
            if (!File.Exists(projectsFile) && !File.Exists(databaseFile))
            {
                Project sampleProject = IdHelper.CreateProject(Paths, AppState.allProjects, IdHelper.NextProjectId(AppState.allProjects), Properties.Resources.TextSampleProject, Properties.Resources.TextSampleProjectDescription);
                Session sampleTest = IdHelper.CreateSession(Paths, sampleProject, IdHelper.NextSessionId(AppState.allProjects), Properties.Resources.TextSampleTest, Properties.Resources.TextSampleTestDescription);
                // Each task id is requested just before its task is added, and tasks one to five
                // are added in order.
                IdHelper.AddTask(sampleTest, IdHelper.NextTaskId(AppState.allProjects), Properties.Resources.TextSampleTask1);
                IdHelper.AddTask(sampleTest, IdHelper.NextTaskId(AppState.allProjects), Properties.Resources.TextSampleTask2);
                IdHelper.AddTask(sampleTest, IdHelper.NextTaskId(AppState.allProjects), Properties.Resources.TextSampleTask3);
                IdHelper.AddTask(sampleTest, IdHelper.NextTaskId(AppState.allProjects), Properties.Resources.TextSampleTask4);
                IdHelper.AddTask(sampleTest, IdHelper.NextTaskId(AppState.allProjects), Properties.Resources.TextSampleTask5);
            }

            // The projects file takes priority, and the older database is only imported when there
            // is no projects file.
            if (File.Exists(projectsFile))
            {
                // The projects file takes priority; the database is read only when no projects
                // file exists.
                LoadProjects();
            }
            else if (File.Exists(databaseFile))
            {
                ReloadData();
                RefreshSelection();
            }

            RenameAllProjects();

            // For each session, the data and events paths are set only when those files exist
            // under OutputFolder\project\session\; otherwise the existing values stay.
            foreach (Project project in AppState.allProjects)
            {
                foreach (Session test in project.Sessions)
                {
                    string testFolder = Paths.OutputFolder + project.FolderName + "\\" + test.FolderName + "\\";
                    if (File.Exists(testFolder + "bin.d"))
                        test.DataFilePath = testFolder + "bin.d";
                    if (File.Exists(testFolder + "bin.e"))
                        test.EventsFilePath = testFolder + "bin.e";
                }
            }

            // isReady is set before SaveProjects, so the save runs with the data marked ready.
            AppState.isReady = true;
            SaveProjects();

            MediaPlayer.MediaOpened += new RoutedEventHandler(MediaPlayer_MediaOpened);

            UpdateCheckArgs updateArgs = new UpdateCheckArgs();
            updateArgs.status = licenseInfo.Status;
            // The reported version is read from the file location of an assembly loaded by name.
            updateArgs.version = AssemblyName.GetAssemblyName(Assembly.Load(DiagnosticsHelper.Decrypt("ClIYIQla6+n6kcJ82R3/tQ==")).Location).Version.ToString();

            // The worker is created locally, and its completion handler runs after the constructor
            // has returned.
            BackgroundWorker updateWorker = new BackgroundWorker();
            updateWorker.DoWork += new DoWorkEventHandler(CheckForUpdate);
            updateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
            // The update check runs off the UI thread, and its result arrives in
            // backgroundWorker_RunWorkerCompleted.
            updateWorker.RunWorkerAsync(updateArgs);
        }
    }
}
