/*
 * Maps projects, sessions and tasks onto folders under the codec settings' output folder, and
 * keeps the in-memory Project and Session collections in step with those folders. Paths are built
 * as OutputFolder, then the project's FolderName, a backslash and the session's FolderName, taken
 * from the objects themselves. The Next*Id methods scan the whole project tree for a fresh id,
 * which callers then pass to CreateProject, CreateSession or AddTask. DecodeTokens and
 * EncodeTokens run fixed sequences of string replacements whose pairs are decrypted on every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using UsabilityStudio.Classes;
using System.IO;
using System.Windows.Forms;

namespace UsabilityStudio
{
    public static class IdHelper
    {
        /// <summary>
        /// "&lt;Id&gt; - &lt;Name&gt;", the name cut to 20 characters and trimmed: the folder name
        /// of a project or session, as RenameAllProjects and RenameProjectFolders build and match it.
        /// </summary>
        public static string FolderName(int id, string name)
        {
            // Example: id 7 and the 28-character name "Customer onboarding test run" keep
            // "Customer onboarding " and trim it, giving "7 - Customer onboarding". A null name
            // throws.
            return id + " - " + (20 < name.Length ? name.Substring(0, 20) : name).Trim();
        }

        /// <summary>
        /// Runs a fixed list of Replace calls in order, each on the output of the one before, so a
        /// later pair can match text that an earlier pair produced.
        /// </summary>
        public static string DecodeTokens(string text)
        {
            // Null input gives an empty string, so callers never get null back.
            if (text == null) return "";
            string result = text;
            result = result.Replace(DiagnosticsHelper.Decrypt("0gO5V2ejU+M="), DiagnosticsHelper.Decrypt("4cQPFhlMPU1iIvmjq+Zylg=="));
            result = result.Replace(DiagnosticsHelper.Decrypt("vIrt7vHehYU="), DiagnosticsHelper.Decrypt("BZ1avMtqmSz+NXkfRBns9A=="));
            result = result.Replace(DiagnosticsHelper.Decrypt("OnVSEu+Ap/o="), DiagnosticsHelper.Decrypt("gdQE4Mk8oL0="));
            result = result.Replace(DiagnosticsHelper.Decrypt("8CxLvm0Bn3w="), DiagnosticsHelper.Decrypt("WdcfoVGvqng="));
            result = result.Replace(DiagnosticsHelper.Decrypt("wUYKwluOGaI="), DiagnosticsHelper.Decrypt("eNml7pLuA+c="));
            result = result.Replace(DiagnosticsHelper.Decrypt("+ONlaj798Kk="), DiagnosticsHelper.Decrypt("i9wl3AyG+Tk="));
            result = result.Replace(DiagnosticsHelper.Decrypt("9wgzBlMBvXY="), DiagnosticsHelper.Decrypt("rpIUzQMJwIs="));
            result = result.Replace(DiagnosticsHelper.Decrypt("7oX5TP86fpY="), DiagnosticsHelper.Decrypt("+DhePzI3a5E="));
            result = result.Replace(DiagnosticsHelper.Decrypt("8CxLvm0Bn3w="), DiagnosticsHelper.Decrypt("WdcfoVGvqng="));
            result = result.Replace(DiagnosticsHelper.Decrypt("9wgzBlMBvXY="), DiagnosticsHelper.Decrypt("rpIUzQMJwIs="));
            result = result.Replace(DiagnosticsHelper.Decrypt("e1q537MZZk0="), DiagnosticsHelper.Decrypt("JSmHQni//WxiIvmjq+Zylg=="));
            result = result.Replace(DiagnosticsHelper.Decrypt("5dm5lkyqQZ4="), DiagnosticsHelper.Decrypt("yv6tGIM4SzL+NXkfRBns9A=="));
            result = result.Replace(DiagnosticsHelper.Decrypt("GzmgjfFNMHk="), DiagnosticsHelper.Decrypt("PDa056K38iA="));
            result = result.Replace(DiagnosticsHelper.Decrypt("0RqL9ayyhyc="), DiagnosticsHelper.Decrypt("BHADEj8wZmRiIvmjq+Zylg=="));
            // The literal closing parenthesis is swapped for a decrypted value, and EncodeTokens
            // turns that value back into ")".
            result = result.Replace(")", DiagnosticsHelper.Decrypt("mcSb/AbsQ7RiIvmjq+Zylg=="));
            result = result.Replace(DiagnosticsHelper.Decrypt("2IjwN3JwjPQ="), DiagnosticsHelper.Decrypt("Q1oyEEbvD71iIvmjq+Zylg=="));
            return result;
        }

        /// <summary>
        /// Uses the same pairs as DecodeTokens with each pair's direction swapped, in the same
        /// order rather than reversed.
        /// </summary>
        public static string EncodeTokens(string text)
        {
            if (text == null) return "";
            string result = text;
            result = result.Replace(DiagnosticsHelper.Decrypt("eNml7pLuA+c="), DiagnosticsHelper.Decrypt("wUYKwluOGaI="));
            result = result.Replace(DiagnosticsHelper.Decrypt("i9wl3AyG+Tk="), DiagnosticsHelper.Decrypt("+ONlaj798Kk="));
            result = result.Replace(DiagnosticsHelper.Decrypt("4cQPFhlMPU1iIvmjq+Zylg=="), DiagnosticsHelper.Decrypt("0gO5V2ejU+M="));
            result = result.Replace(DiagnosticsHelper.Decrypt("BZ1avMtqmSz+NXkfRBns9A=="), DiagnosticsHelper.Decrypt("vIrt7vHehYU="));
            result = result.Replace(DiagnosticsHelper.Decrypt("gdQE4Mk8oL0="), DiagnosticsHelper.Decrypt("OnVSEu+Ap/o="));
            result = result.Replace(DiagnosticsHelper.Decrypt("WdcfoVGvqng="), DiagnosticsHelper.Decrypt("8CxLvm0Bn3w="));
            result = result.Replace(DiagnosticsHelper.Decrypt("rpIUzQMJwIs="), DiagnosticsHelper.Decrypt("9wgzBlMBvXY="));
            result = result.Replace(DiagnosticsHelper.Decrypt("+DhePzI3a5E="), DiagnosticsHelper.Decrypt("7oX5TP86fpY="));
            result = result.Replace(DiagnosticsHelper.Decrypt("WdcfoVGvqng="), DiagnosticsHelper.Decrypt("8CxLvm0Bn3w="));
            result = result.Replace(DiagnosticsHelper.Decrypt("rpIUzQMJwIs="), DiagnosticsHelper.Decrypt("9wgzBlMBvXY="));
            result = result.Replace(DiagnosticsHelper.Decrypt("JSmHQni//WxiIvmjq+Zylg=="), DiagnosticsHelper.Decrypt("e1q537MZZk0="));
            result = result.Replace(DiagnosticsHelper.Decrypt("yv6tGIM4SzL+NXkfRBns9A=="), DiagnosticsHelper.Decrypt("5dm5lkyqQZ4="));
            result = result.Replace(DiagnosticsHelper.Decrypt("PDa056K38iA="), DiagnosticsHelper.Decrypt("GzmgjfFNMHk="));
            result = result.Replace(DiagnosticsHelper.Decrypt("BHADEj8wZmRiIvmjq+Zylg=="), DiagnosticsHelper.Decrypt("0RqL9ayyhyc="));
            result = result.Replace(DiagnosticsHelper.Decrypt("mcSb/AbsQ7RiIvmjq+Zylg=="), ")");
            result = result.Replace(DiagnosticsHelper.Decrypt("Q1oyEEbvD71iIvmjq+Zylg=="), DiagnosticsHelper.Decrypt("2IjwN3JwjPQ="));
            return result;
        }

        /// <summary>
        /// Moves a session's folder contents from one project folder to the other, then moves the
        /// Session object between the two Sessions collections. It returns true or throws.
        /// </summary>
        public static bool MoveSession(CodecSettings Setting, Project sourceProject, Project targetProject, Session Test)
        {
            // CreateDirectory does nothing if the folder already exists, so moving into a partly
            // filled target folder still proceeds.
            System.IO.Directory.CreateDirectory(Setting.OutputFolder + targetProject.FolderName + @"\" + Test.FolderName);
            // Nothing is inserted after OutputFolder, so it must already end with a separator. The
            // trailing backslash lets file names be appended directly.
            string sourceDirectory = Setting.OutputFolder + sourceProject.FolderName + @"\" + Test.FolderName + @"\";
            string targetDirectory = Setting.OutputFolder + targetProject.FolderName + @"\" + Test.FolderName + @"\";
            // These fixed file names are moved first, and any that are missing are skipped.
            // File.Move throws if a file of the same name already exists in the target.
            if (System.IO.File.Exists(sourceDirectory + DiagnosticsHelper.Decrypt("tSKI3xsQALw=")))
                System.IO.File.Move(sourceDirectory + DiagnosticsHelper.Decrypt("tSKI3xsQALw="), targetDirectory + DiagnosticsHelper.Decrypt("tSKI3xsQALw="));
            if (System.IO.File.Exists(sourceDirectory + DiagnosticsHelper.Decrypt("MddnF/29arg=")))
                System.IO.File.Move(sourceDirectory + DiagnosticsHelper.Decrypt("MddnF/29arg="), targetDirectory + DiagnosticsHelper.Decrypt("MddnF/29arg="));
            if (System.IO.File.Exists(sourceDirectory + DiagnosticsHelper.Decrypt("cQADOuqiwlI=")))
                System.IO.File.Move(sourceDirectory + DiagnosticsHelper.Decrypt("cQADOuqiwlI="), targetDirectory + DiagnosticsHelper.Decrypt("cQADOuqiwlI="));
            if (System.IO.File.Exists(sourceDirectory + DiagnosticsHelper.Decrypt("kxWc/NsOEdQ=")))
                System.IO.File.Move(sourceDirectory + DiagnosticsHelper.Decrypt("kxWc/NsOEdQ="), targetDirectory + DiagnosticsHelper.Decrypt("kxWc/NsOEdQ="));
            if (System.IO.File.Exists(sourceDirectory + DiagnosticsHelper.Decrypt("dqJ5t+OiDqw=")))
                System.IO.File.Move(sourceDirectory + DiagnosticsHelper.Decrypt("dqJ5t+OiDqw="), targetDirectory + DiagnosticsHelper.Decrypt("dqJ5t+OiDqw="));
            // Every other file or folder of the session (an exported video, say) goes along too.
            foreach (string entry in System.IO.Directory.GetFileSystemEntries(sourceDirectory))
                if (System.IO.File.Exists(entry)) System.IO.File.Move(entry, targetDirectory + System.IO.Path.GetFileName(entry));
                else System.IO.Directory.Move(entry, targetDirectory + System.IO.Path.GetFileName(entry));
            // The collections change only after every move has succeeded. If a move throws, the
            // session stays listed under the source even though some files may already sit in the
            // target.
            targetProject.Sessions.Add(Test);
            sourceProject.Sessions.Remove(Test);
            // The folder is empty by now, so the non-recursive delete removes it.
            System.IO.Directory.Delete(sourceDirectory);
            return true;
        }

        /// <summary>
        /// Builds a new Session with zero duration and status, then creates its folder and
        /// registers it through the overload below.
        /// </summary>
        public static Session CreateSession(CodecSettings Setting, Project Project, int sessionId, string sessionName, string testDescription)
        {
            Session session = new Session();
            session.Id = sessionId;
            session.Name = sessionName;
            session.Duration = 0;
            session.Status = 0;
            session.Description = testDescription;
            if (CreateSession(Setting, Project, session)) return session;
            return null;
        }

        public static bool CreateSession(CodecSettings Setting, Project Project, Session session)
        {
            // The folder is created before the session is added, so a failed CreateDirectory
            // throws and leaves Project.Sessions unchanged.
            if (!System.IO.Directory.Exists(Setting.OutputFolder + Project.FolderName + @"\" + session.FolderName)) System.IO.Directory.CreateDirectory(Setting.OutputFolder + Project.FolderName + @"\" + session.FolderName);
            Project.Sessions.Add(session);
            return true;
        }

        /// <summary>
        /// The project is added to the collection before its folder is created, so if folder
        /// creation throws, the project stays in the list.
        /// </summary>
        public static Project CreateProject(CodecSettings Setting, System.Collections.ObjectModel.ObservableCollection<Project> projects, int projectId, string projectName, string projectDescription)
        {
            Project project = new Project();
            project.Id = projectId;
            project.Name = projectName;
            project.Description = projectDescription;
            projects.Add(project);
            if (EnsureProjectDirectory(Setting, project)) return project;
            return null;
        }

        public static bool EnsureProjectDirectory(CodecSettings Setting, Project Project)
        {
            // Unlike the other path builders, this one puts a backslash between OutputFolder and
            // the project folder name.
            if (!System.IO.Directory.Exists(Setting.OutputFolder + @"\" + Project.FolderName)) System.IO.Directory.CreateDirectory(Setting.OutputFolder + @"\" + Project.FolderName);
            return true;
        }

        /// <summary>
        /// Returns one more than the largest task id across every session of every project, or 1
        /// when there are no tasks.
        /// </summary>
        public static int NextTaskId(System.Collections.ObjectModel.ObservableCollection<Project> projects)
        {
            int maxAllItemId = 1;
            foreach (Project project in projects)
                foreach (Session session in project.Sessions)
                    foreach (SessionFile task in session.Tasks)
                    {
                        // Example: task ids 3 then 7 move the value 1 to 4, then to 8, so 8 is
                        // returned.
                        if (maxAllItemId <= task.Id)
                            maxAllItemId = task.Id + 1;
                    }
                
            return maxAllItemId;
        }

        /// <summary>
        /// Keeps the largest project id and adds one at the end. Because the start value is 1, an
        /// empty list or ids of only 0 or 1 give 2.
        /// </summary>
        public static int NextProjectId(System.Collections.ObjectModel.ObservableCollection<Project> projects)
        {
            int projectMaxId = 1;
            foreach (Project project in projects)
            {
                // Example: ids 2 and 5 leave 5 here, so 6 is returned.
                if (projectMaxId <= project.Id)
                    projectMaxId = project.Id;
            }
            return projectMaxId + 1;
        }

        /// <summary>
        /// Ids are unique across all projects, not per project. The scan is the same as
        /// NextProjectId, so no sessions gives 2.
        /// </summary>
        public static int NextSessionId(ObservableCollection<Project> projects)
        {
            int testId = 1;
            foreach (Project project in projects)
                foreach (Session test in project.Sessions)
                {
                    if (testId <= test.Id)
                        testId = test.Id;
                }
            return testId + 1;
        }

        /// <summary>
        /// Appends a task to the session, tagged with the session's id. It returns true in every
        /// case that does not throw.
        /// </summary>
        public static bool AddTask(Session test, int taskId, string taskName)
        {

            SessionFile task = new SessionFile();
            task.Id = taskId;
            task.SessionId = test.Id;
            // SortOrder is the 1-based position at append time: a session holding 2 tasks gives
            // the new one 3.
            task.SortOrder = test.Tasks.Count + 1;
            task.Description = taskName;
            test.Tasks.Add(task);
            return true;
        }

        /// <summary>
        /// Returns the session folder path, ending in a backslash, and creates the folder if it is
        /// missing.
        /// </summary>
        public static string GetSessionPath(CodecSettings settings, Project project, Session test)
        {
            string videoPath = settings.OutputFolder + project.FolderName + @"\" + test.FolderName + @"\";
            if (!System.IO.Directory.Exists(videoPath)) {
                try { 
                    System.IO.Directory.CreateDirectory(videoPath);
                } catch (System.Exception e) {
                    // A failed create only shows a message box, and the path is still returned
                    // even though the folder may not exist. The call also needs a context where a
                    // Windows Forms dialog can be shown.
                    System.Windows.Forms.MessageBox.Show(e.Message + "\n" + videoPath, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
            return (videoPath);
        }

        /// <summary>
        /// Same as GetSessionPath, one level up: the project folder path with a trailing backslash.
        /// </summary>
        public static string GetProjectPath(CodecSettings settings, Project project)
        {
            string videoPath = settings.OutputFolder + project.FolderName + @"\";
            if (!System.IO.Directory.Exists(videoPath))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(videoPath);
                }
                catch (System.Exception e)
                {
                    // As in GetSessionPath, the error is reported and not rethrown, so callers get
                    // a path that may not exist.
                    System.Windows.Forms.MessageBox.Show(e.Message + "\n" + videoPath, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
            return (videoPath);
        }
    }
}
