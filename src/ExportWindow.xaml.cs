/*
 * Builds one AVI video from a session's screen recording and camera recording, drawing each camera
 * frame into the lower-right corner of the matching screen frame. The work runs on a
 * BackgroundWorker kept in the window's resources. ExportButton_Click packs Project, Test, Paths
 * and the path text into ExportArguments and starts the worker. DoWork composes frames and reports
 * percent progress, and RunWorkerCompleted merges the sidecar file into the result, opens the
 * video and closes the window. The isCanceled and isClosing flags are set on the UI thread and
 * read by the worker loop before each frame; they are the way an export is stopped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.Management;
using UsabilityStudio.Classes;
using System.Drawing.Imaging;

namespace UsabilityStudio
{
    /// <summary>
    /// Логика взаимодействия для ExportWindow.xaml
    /// </summary>
    public partial class ExportWindow : System.Windows.Window
    {
        /// <summary>
        /// Holds the same Decrypt call that the handlers below repeat inline to fetch the worker
        /// from Resources.
        /// </summary>
        public static readonly string WorkerKey = UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("rFqDLOThZgBwLlextHJDmg==");

        /// <summary>
        /// True from the moment an export starts until it completes or is cancelled with the Export
        /// button. While it is true, that button acts as Cancel.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Carries the finished video path and the sidecar path from DoWork to RunWorkerCompleted
        /// through e.Result.
        /// </summary>
        private struct ExportResult
        {
            public string VideoPath;
            public string SidecarPath;
        }

        /// <summary>
        /// Passed by value to RunWorkerAsync. DoWork changes OutputPath only in its own unboxed
        /// copy, so the window's OutputPath property is never updated by an export.
        /// </summary>
        private struct ExportArguments
        {
            public CodecSettings Paths;
            public Session test;
            public Project project;
            public BackgroundWorker Worker;
            public string OutputPath;
        }
        /// <summary>
        /// Set only by the Export button while busy. The frame loop stops on it, and completion
        /// then neither merges nor closes the window.
        /// </summary>
        private bool _isCanceled = false;
        private CodecSettings paths = new CodecSettings();
        public bool IsBusy
        {
            get { return isBusy; }
            set { isBusy = value; }
        }
        public bool isCanceled
        {
            get { return _isCanceled; }
            set { _isCanceled = value; }
        }
        public CodecSettings Paths
        {
            get { return paths; }
            set { paths = value; }
        }

        private Session test = new Session();

        public Session Test
        {
            get { return test; }
            set { test = value; }
        }
        private Project project = new Project();

        public Project Project
        {
            get { return project; }
            set { project = value; }
        }

        private string outputPath;
        /// <summary>
        /// Set when the window closes or Cancel is clicked during a run. The frame loop stops, and
        /// DoWork returns without a result.
        /// </summary>
        private bool isClosing = false;
        public string OutputPath
        {
            get { return outputPath; }
            set { outputPath = value; }
        }

        public ExportWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns its argument unchanged.
        /// </summary>
        private static string Localize(string text)
        {
            return text;
        }

        /// <summary>
        /// BackgroundWorker.
        /// </summary>
        private void ExportWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // e.Argument is the boxed ExportArguments from ExportButton_Click; this cast makes the
            // local copy that the following lines change.
            ExportArguments arguments = (ExportArguments)e.Argument;

            // The screen, camera and sidecar inputs are fixed file names appended to the session
            // folder.
            string folder = IdHelper.GetSessionPath(arguments.Paths, arguments.project, arguments.test);
            string screenPath = folder + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("MddnF/29arg=");
            string cameraPath = folder + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("tSKI3xsQALw=");
            string sidecarPath = folder + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("cQADOuqiwlI=");

            // An empty path text means the export goes to a default file name inside the session
            // folder.
            if ("" == arguments.OutputPath)
                arguments.OutputPath = folder + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("AcEEvqRzlCIdc0Z7vnTQng==");
            // Appends the Decrypt suffix unless the path already ends in ".avi". A path shorter
            // than four characters makes Substring throw, and RunWorkerCompleted shows that
            // exception as e.Error.
            if (".avi" != arguments.OutputPath.Substring(arguments.OutputPath.Length - 4, 4))
                arguments.OutputPath = arguments.OutputPath + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("AAcwS8Muf6U=");
            // The chosen name may be an existing file that GetFreeFileName has just deleted.
            arguments.OutputPath = GetFreeFileName(arguments.OutputPath);

            AviFile screenFile = new AviFile();
            AviFile cameraFile = new AviFile();
            AviFile outputFile = new AviFile();
            try
            {
                AviFile.AviStream screenStream = screenFile.OpenStream(screenPath);
                AviFile.AviStream cameraStream = cameraFile.OpenStream(cameraPath);
                // Uses the shorter stream, so the extra frames of the longer recording are
                // dropped. For example, 300 screen frames and 280 camera frames give 280 output
                // frames.
                int frameCount = Math.Min(screenStream.FrameCount, cameraStream.FrameCount);

                // With no frames, no output is created and e.Result stays null, so completion
                // neither merges nor opens anything.
                if (frameCount > 0)
                {
                    try
                    {
                        // Whether the DWORD value can be read or not, it ends up written as 0; if
                        // the read fails, the subkey is created first. OpenRemoteBaseKey with an
                        // empty machine name opens the local hive. Any exception is swallowed, so
                        // a registry failure never stops the export.
                        int value = 0;
                        if (UsabilityStudio.Classes.DiagnosticsHelper.TryReadRegistryValue<int>(Microsoft.Win32.RegistryHive.CurrentUser, UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("Vjrhx8+0x3KtVuufohqRkbxcZawzymTN"), UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("GVHh/aj7CS9+Y3Yx0gvw/A=="), Microsoft.Win32.RegistryValueKind.DWord, out value))
                        {
                            Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, string.Empty);
                            Microsoft.Win32.RegistryKey subKey = baseKey.OpenSubKey(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("Vjrhx8+0x3KtVuufohqRkbxcZawzymTN"), true);
                            subKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("GVHh/aj7CS9+Y3Yx0gvw/A=="), 0, Microsoft.Win32.RegistryValueKind.DWord);
                            subKey.Close();
                            baseKey.Close();
                        }
                        else
                        {
                            Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, string.Empty);
                            baseKey.CreateSubKey(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("Vjrhx8+0x3KtVuufohqRkbxcZawzymTN")).Close();
                            Microsoft.Win32.RegistryKey subKey = baseKey.OpenSubKey(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("Vjrhx8+0x3KtVuufohqRkbxcZawzymTN"), true);
                            subKey.SetValue(UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("GVHh/aj7CS9+Y3Yx0gvw/A=="), 0, Microsoft.Win32.RegistryValueKind.DWord);
                            subKey.Close();
                            baseKey.Close();
                        }
                    }
                    catch (Exception) { }

                    // The codec is looked up before Create, which takes Paths.CompressOptions. The
                    // output format follows the first screen frame and the screen stream's frame
                    // rate.
                    arguments.Paths.FindInstalledCodec();
                    outputFile.Create(arguments.OutputPath, screenStream.FrameRate, screenFile.GetFrame(0, screenStream), arguments.Paths.CompressOptions);

                    // A new ColorMatrix is the identity; setting Matrix33 to 0.8 scales alpha to
                    // 80 percent, so the camera image is drawn partly see-through over the screen.
                    System.Drawing.Imaging.ColorMatrix colorMatrix = new System.Drawing.Imaging.ColorMatrix();
                    colorMatrix.Matrix33 = 0.8f;
                    System.Drawing.Imaging.ImageAttributes imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                    imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    // The flags are checked before every frame. Stopping early still reaches the
                    // close calls below, leaving a shorter output file.
                    for (int i = 0; !isClosing && !isCanceled && i < frameCount; i++)
                    {
                        // Gives up the processor for at least a millisecond per frame, so the
                        // export does not run the core flat out.
                        System.Threading.Thread.Sleep(1);
                        System.Drawing.Bitmap screenFrame = screenFile.GetFrame(i, screenStream);
                        System.Drawing.Bitmap cameraFrame = cameraFile.GetFrame(i, cameraStream);
                        System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(screenFrame);
                        // Puts the camera frame 10 pixels in from the right and bottom edges. A
                        // 1280x720 screen with a 320x240 camera gives (950, 470). A camera frame
                        // larger than the screen gets negative coordinates and is clipped.
                        System.Drawing.Point position = new System.Drawing.Point(screenFrame.Width - cameraFrame.Width - 10, screenFrame.Height - cameraFrame.Height - 10);
                        graphics.DrawImage(cameraFrame,
                            new System.Drawing.Rectangle(position.X, position.Y, cameraFrame.Width, cameraFrame.Height), 0, 0, cameraFrame.Width, cameraFrame.Height, System.Drawing.GraphicsUnit.Pixel,
                            imageAttributes);
                        // The frame is added after the overlay is drawn. Only then are the
                        // Graphics and both bitmaps disposed, one set per frame.
                        outputFile.AddFrame(screenFrame, i);
                        graphics.Dispose();
                        cameraFrame.Dispose();
                        screenFrame.Dispose();
                        // Multiplying before dividing keeps integer precision: i = 50 of 200 gives
                        // 25. Dividing first would give 0 for every frame. Inside the loop the
                        // value tops out below 100.
                        arguments.Worker.ReportProgress(100 * i / frameCount);
                    }
                    arguments.Worker.ReportProgress(100);
                    screenFile.CloseStream(screenStream);
                    cameraFile.CloseStream(cameraStream);
                    outputFile.Close();
                    // A closed window gets no result. A run cancelled with the Export button still
                    // sets one, and RunWorkerCompleted skips it through isCanceled.
                    if (isClosing) { return; }
                    ExportResult result = new ExportResult() { SidecarPath = sidecarPath, VideoPath = arguments.OutputPath };
                    e.Result = result;
                }
                else
                {
                    screenFile.Close();
                    cameraFile.Close();
                    outputFile.Close();
                }
            }
            finally
            {
                // After an error too, the streams and the output file are let go.
                screenFile.Close();
                cameraFile.Close();
                outputFile.Close();
            }
        }

        /// <summary>
        /// If the file exists, this tries to delete it and reuse the name. If the delete fails, it
        /// tries "&lt;name&gt; 1.avi" up to "&lt;name&gt; 99.avi" and returns the first name that
        /// does not exist or whose file it could delete. After 99 attempts it falls back to the
        /// original name.
        /// </summary>
        private string GetFreeFileName(string name)
        {
            // Stays true when no file has the name, so the name itself is returned at the end.
            bool success = true;

            if (System.IO.File.Exists(name))
            {
                try
                {
                    System.IO.File.Delete(name);
                    return name;
                }
                catch (System.Exception)
                {
                    success = false;
                }
            }

            if (!success)
            {
                for (int i = 1; i < 100; i++)
                {
                    // Assumes a four-character extension. For example, "C:\v\a.avi" becomes
                    // "C:\v\a 1.avi", then "C:\v\a 2.avi", and so on.
                    string newName = name.Substring(0, name.Length - 4) + " " + i + ".avi";

                    if (System.IO.File.Exists(newName))
                    {
                        try
                        {
                            System.IO.File.Delete(newName);
                            return newName;
                        }
                        catch (System.Exception)
                        {
                            success = false;
                        }
                    }
                    else
                    {
                        return newName;
                    }
                }
            }
            return name;
        }

        /// <summary>
        /// BackgroundWorker raises this event on the UI thread, so the progress bar can be set
        /// directly.
        /// </summary>
        private void ExportWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            ExportProgressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns or throws, including after a stop caused by
        /// isClosing.
        /// </summary>
        private void ExportWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            IsBusy = false;
            ExportProgressBar.Value = 0;
            // A failed run has no result: its error is shown. The sidecar merge and opening the
            // video happen on the UI thread, and only for a run that finished without being
            // cancelled through the Export button.
            if (null != e.Error)
                System.Windows.Forms.MessageBox.Show(e.Error.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            else if (e.Result != null && !isCanceled)
            {
                ExportResult result = (ExportResult)e.Result;
                AviFile aviFile = new AviFile();
                // The video is opened with the shell's default program only when Merge returns
                // true and the file exists.
                if (aviFile.Merge(result.VideoPath, result.SidecarPath, 0))
                {
                    if (System.IO.File.Exists(result.VideoPath))
                        System.Diagnostics.Process.Start(result.VideoPath);
                }
            }
            // After a cancel with the Export button, the window stays open for another try. Every
            // other ending closes it, including Cancel during a run, which only set isClosing.
            if (!isCanceled) this.Close();
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // CancelAsync alone does not stop DoWork, which never reads CancellationPending;
            // setting isClosing is what ends the frame loop. The window then closes in
            // RunWorkerCompleted.
            BackgroundWorker worker = (BackgroundWorker)this.Resources[UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("rFqDLOThZgBwLlextHJDmg==")];
            worker.CancelAsync();
            if (worker.IsBusy) isClosing = true;
            else
                this.Close();
        }

        private void BrowseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Keeps the file name and replaces only the folder. From "C:\a\b.avi", picking "D:\x"
            // gives "D:\x\b.avi".
            string fileName = System.IO.Path.GetFileName(PathTextBox.Text);
            string folder = PathTextBox.Text.Substring(0, PathTextBox.Text.Length - fileName.Length);
            FolderPickerDialog dialog = new FolderPickerDialog();
            dialog.Title = "Select a folder";
            dialog.InitialFolder = folder;

            bool? dialogResult = dialog.ShowDialog(this);
            if (dialogResult == true)
            {
                PathTextBox.Text = dialog.SelectedPath + "\\" + fileName;
            }
        }

        /// <summary>
        /// Searches the installed DirectShow video compressors for an exact friendly-name match and
        /// binds the first one found to an IBaseFilter. It returns null when none matches or the
        /// bound object is not a filter.
        /// </summary>
        private DirectShowLib.IBaseFilter GetVideoCompressor(string name)
        {
            DirectShowLib.IBaseFilter filter = null;

            // Get all Video Compressors installed.
            DirectShowLib.DsDevice[] devices = DirectShowLib.DsDevice.GetDevicesOfCat(DirectShowLib.FilterCategory.VideoCompressorCategory);

            for (int i = 0; i < devices.Length; i++)
            {
                if (devices[i].Name == name)
                {
                    // Get the the selected device.
                    Guid filterGuid = typeof(DirectShowLib.IBaseFilter).GUID;
                    devices[i].Mon.BindToObject(null, null, ref filterGuid, out object filterObject);
                    filter = filterObject as DirectShowLib.IBaseFilter;
                    break;
                }
            }

            return filter;
        }

        private void ExportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)this.Resources[UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("rFqDLOThZgBwLlextHJDmg==")];
            // While an export runs, the Export button acts as a cancel button. The UI resets at
            // once, without waiting for the worker to stop; a click before it has stopped starts
            // nothing.
            if (IsBusy)
            {
                worker.CancelAsync();
                ExportButton.Content = UsabilityStudio.Properties.Resources.ButtonExport;
                ExportProgressBar.Value = 0;
                IsBusy = false;
                isCanceled = true;
            }
            else if (!worker.IsBusy)
            {
                isCanceled = false;
                // An empty text gives an empty directory, which the check below skips.
                string directory = "" == PathTextBox.Text ? "" : System.IO.Path.GetDirectoryName(PathTextBox.Text);
                // A missing output folder is created up front. If creation fails, the error is
                // shown and no export starts. An empty path exports into the session folder, as
                // DoWork does with it.
                if ("" != PathTextBox.Text && !System.IO.Directory.Exists(directory))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(directory);
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message + "\n" + directory, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        return;
                    }
                }
                // Captures the current Project, Test and Paths at start; later changes to the
                // window's properties do not reach this run.
                ExportArguments arguments = new ExportArguments() { project = this.Project, test = this.Test, Paths = this.Paths, Worker = worker, OutputPath = PathTextBox.Text };
                ExportButton.Content = UsabilityStudio.Properties.Resources.ButtonCancel;
                IsBusy = true;
                worker.RunWorkerAsync(arguments);
            }
        }

        private void usc_ProgressChanged(object sender, EventArgs e)
        {
            ProgressChangedEventArgs args = (ProgressChangedEventArgs)e;
            ExportProgressBar.Value = args.Value;
            System.Windows.MessageBox.Show(sender.ToString());
        }

        private void usc_FileCompleted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Forces a full collection and waits for pending finalizers before returning.
        /// </summary>
        private void usc_Completed(object sender, EventArgs e)
        {
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Form event handlers
        /// </summary>

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stops an export that is still running when the window closes. DoWork sees isClosing
            // before its next frame and returns without a result.
            BackgroundWorker worker = (BackgroundWorker)this.Resources[UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("rFqDLOThZgBwLlextHJDmg==")];
            worker.CancelAsync();
            isClosing = true;
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The default output is the session folder plus the test name plus the same Decrypt
            // suffix that DoWork appends.
            PathTextBox.Text = IdHelper.GetSessionPath(Paths, Project, Test) + Test.Name + UsabilityStudio.Classes.DiagnosticsHelper.Decrypt("AAcwS8Muf6U=");
            System.Windows.Input.Keyboard.Focus(PathTextBox);
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Closing this way raises Window_Closed, which stops any running export.
            if (System.Windows.Input.Key.Escape == e.Key) this.Close();
        }
    }
}
