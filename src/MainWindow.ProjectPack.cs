/*
 * Packs the selected project into one binary file and handles two actions in the main window's
 * lists. Export first lists every session file that exists, with its size. It then writes a header
 * string, the project as JSON and that list as JSON. After that it appends each file's raw bytes.
 * The listing pass and the byte-copying pass walk the sessions separately, but they test the same
 * five file names in the same order. That keeps the list and the data aligned, so a reader can cut
 * the bytes apart by the listed sizes.
 */
using System;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Management;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Data.SQLite;
using UsabilityStudio.Classes;
using System.Web;

namespace UsabilityStudio
{
    public partial class MainWindow
    {
        /// <summary>
        /// Static, so every MainWindow instance shares this one database object.
        /// </summary>
        private static SQLiteDb db = new SQLiteDb();

        private class UpdateCheckArgs
        {
            public Boolean status;
            public string version;
            public Boolean result;
        }

        /// <summary>
        /// One file of the project pack: its name, its session and its size in bytes.
        /// </summary>
        private class ProjectFileEntry
        {
            /// <summary>
            /// Name only, such as "bin.c", without the folder; the session is identified by testId.
            /// </summary>
            public string fileName;
            public int testId;
            public long size;
        }

        /// <summary>
        /// Pack layout: each of three strings (header, project JSON, file list JSON) is written as
        /// an Int32 character count followed by BinaryWriter's own length-prefixed UTF-8 string.
        /// The header has 29 characters, so the file starts with Int32 29 and then the prefixed
        /// header text. All file bytes follow back to back.
        /// </summary>
        private void ExportProjectPack(object sender, RoutedEventArgs e)
        {
            var project = (Project)this.projectsList.SelectedItem;


            // With no project selected, nothing is written and no dialog opens.
            if (project == null) return;
            // The pack reads the session files, which the preview must let go.
            ClosePreview();
            // The user picks where the pack goes; the dialog asks before an existing file is
            // replaced.
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.FileName = project.FolderName;
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (true != saveDialog.ShowDialog(this)) return;

            string projectInfo = JsonConvert.SerializeObject(project);


            // Entry order is the order the bytes are appended later, and a reader depends on that
            // order.
            ObservableCollection<ProjectFileEntry> metaList = new ObservableCollection<ProjectFileEntry>();

            // A session with none of the five files adds no entries and no bytes.
            foreach (var test in project.Sessions)
            {
                string fileA = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.a";
                string fileB = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.b";
                string fileC = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.c";
                string fileD = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.d";
                string fileE = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.e";

                if (File.Exists(fileA))
                {

                    // The file is opened only to read its Length, which becomes the size recorded
                    // for its bytes in the pack.
                    FileStream f1 = File.Open(fileA, FileMode.Open, FileAccess.Read);
                    metaList.Add(new ProjectFileEntry() { fileName="bin.a", testId=test.Id, size = f1.Length });
                    f1.Close();
                }
                if (File.Exists(fileB))
                {
                    FileStream f2 = File.Open(fileB, FileMode.Open, FileAccess.Read);
                    metaList.Add(new ProjectFileEntry() { fileName = "bin.b", testId = test.Id, size = f2.Length });
                    f2.Close();
                }
                if (File.Exists(fileC))
                {
                    FileStream f3 = File.Open(fileC, FileMode.Open, FileAccess.Read);
                    metaList.Add(new ProjectFileEntry() { fileName = "bin.c", testId = test.Id, size = f3.Length });
                    f3.Close();
                }
                if (File.Exists(fileD))
                {
                    FileStream f4 = File.Open(fileD, FileMode.Open, FileAccess.Read);
                    metaList.Add(new ProjectFileEntry() { fileName = "bin.d", testId = test.Id, size = f4.Length });
                    f4.Close();
                }
                if (File.Exists(fileE))
                {
                    FileStream f5 = File.Open(fileE, FileMode.Open, FileAccess.Read);
                    metaList.Add(new ProjectFileEntry() { fileName = "bin.e", testId = test.Id, size = f5.Length });
                    f5.Close();
                }
            }

            // Serialized before the pack file is opened, so the list is complete when it is
            // written.
            string metaInfo = JsonConvert.SerializeObject(metaList);

            // FileMode.Create truncates an existing file of that name before writing.
            FileStream packFile = new FileStream(saveDialog.FileName, FileMode.Create);
            BinaryWriter bw = new BinaryWriter(packFile);
            try
            {
                string bwInfo = "Usability Studio Project Pack";
                bw.Write(bwInfo.Length); bw.Write(bwInfo);
                bw.Write(projectInfo.Length); bw.Write(projectInfo);
                bw.Write(metaInfo.Length); bw.Write(metaInfo);

                // This second pass must test the same paths in the same order as the listing loop
                // above, or the sizes would describe the wrong bytes.
                foreach (var test in project.Sessions)
                {
                    string fileA = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.a";
                    string fileB = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.b";
                    string fileC = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.c";
                    string fileD = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.d";
                    string fileE = Paths.OutputFolder + @"\" + project.FolderName + @"\" + test.FolderName + @"\bin.e";

                    if (File.Exists(fileA)) writeFileToPack(bw, fileA);
                    if (File.Exists(fileB)) writeFileToPack(bw, fileB);
                    if (File.Exists(fileC)) writeFileToPack(bw, fileC);
                    if (File.Exists(fileD)) writeFileToPack(bw, fileD);
                    if (File.Exists(fileE)) writeFileToPack(bw, fileE);
                }
            }
            finally
            {
                // A file that cannot be read still leaves the pack closed.
                bw.Close();
                packFile.Close();
            }
        }

        /// <summary>
        /// Appends the file's raw bytes to the writer with no marker between files; the listed
        /// sizes are the only boundaries. Reading repeats until Read returns 0 at end of file, so
        /// an empty file adds nothing.
        /// </summary>
        private void writeFileToPack(BinaryWriter bw, string path)
        {
            byte[] buffer = new byte[100000];
            using (FileStream fs = new FileStream (path, FileMode.Open, FileAccess.Read))
            {
                int rd = fs.Read(buffer,0,buffer.Length);
                while (0<rd)
                {
                    bw.Write(buffer, 0, rd);
                    rd = fs.Read(buffer, 0, buffer.Length - 3);
                }
                fs.Close();
            }
        }

        /// <summary>
        /// Needs both a project and a session selected. The copy is built against all projects,
        /// registered in the selected project, and saved before it is selected and scrolled into
        /// view.
        /// </summary>
        private void menuSessionCopy_Click(object sender, RoutedEventArgs e)
        {
            Project selectedProject = (Project)this.projectsList.SelectedItem;
            Session selectedSession = (Session)this.ctrlSessionsList.SelectedItem;

            if ((selectedProject == null) || (selectedSession == null)) return ;

            Session newSession = selectedSession.Copy(AppState.allProjects);
            IdHelper.CreateSession(Paths, selectedProject, newSession);
            SaveProjects();
            this.ctrlSessionsList.SelectedItem = newSession;
            this.ctrlSessionsList.ScrollIntoView(this.ctrlSessionsList.SelectedItem);
        }

        /// <summary>
        /// Keeps the menu's enabled state in step with the current project selection.
        /// </summary>
        private void projectsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateMenuState();
        }


    }
    


}
