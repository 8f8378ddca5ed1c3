/*
 * Checks the ids and the on-disk layout of projects, sessions and tasks made through IdHelper.
 * Each test works in its own temporary output folder, which the constructor creates and Dispose
 * deletes. Most tests start from CreateSample and then check ids, folder paths, the JSON round
 * trip, copying and recording detection.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace UsabilityStudio.Tests
{
    /// <summary>
    /// The projects, sessions and tasks the main window keeps: their ids, folders and the
    /// projects file.
    /// </summary>
    public class ProjectsOnDiskTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh settings, an empty
        /// project list and its own folder.
        /// </summary>
        private readonly CodecSettings settings = new CodecSettings();
        private readonly ObservableCollection<Project> projects = new ObservableCollection<Project>();

        public ProjectsOnDiskTests()
        {
            // The folder ends in a backslash because IdHelper joins paths to it without one, as
            // the expected paths below show.
            settings.OutputFolder = Path.Combine(Path.GetTempPath(), "us-tests-" + Guid.NewGuid().ToString("N")) + "\\";
            Directory.CreateDirectory(settings.OutputFolder);
        }

        public void Dispose()
        {
            // The delete is recursive, so the project and session folders and any data file a test
            // wrote go with it. xUnit calls this after each test.
            Directory.Delete(settings.OutputFolder, true);
        }

        /// <summary>
        /// The first run's sample: a project with a session and tasks, as the main window makes it.
        /// </summary>
        private Session CreateSample()
        {
            // With no projects NextProjectId gives 2, so the sample project gets id 2 and the
            // folder '2 - Sample project'.
            Project project = IdHelper.CreateProject(settings, projects, IdHelper.NextProjectId(projects), "Sample project", "Description");
            Session session = IdHelper.CreateSession(settings, project, IdHelper.NextSessionId(projects), "Sample task", "Session description");
            // CreateSession has already put the session into the project, so each task id counts
            // the task added before it: the first task gets 1 and the second gets 2.
            IdHelper.AddTask(session, IdHelper.NextTaskId(projects), "First");
            IdHelper.AddTask(session, IdHelper.NextTaskId(projects), "Second");
            return session;
        }

        [Fact]
        public void CreatesProjectAndSessionFoldersAndHandsOutNextIds()
        {
            Session session = CreateSample();
            Project project = projects[0];

            Assert.Equal(2, project.Id);
            Assert.Equal(2, session.Id);
            Assert.Equal(new[] { 1, 2 }, new[] { session.Tasks[0].Id, session.Tasks[1].Id });
            Assert.Equal(new[] { 1, 2 }, new[] { session.Tasks[0].SortOrder, session.Tasks[1].SortOrder });
            Assert.Equal(session.Id, session.Tasks[1].SessionId);
            Assert.True(Directory.Exists(settings.OutputFolder + "2 - Sample project"));
            Assert.True(Directory.Exists(settings.OutputFolder + "2 - Sample project\\2 - Sample task"));
            // Both paths end in a backslash, so a file name can be appended to them directly.
            Assert.Equal(settings.OutputFolder + "2 - Sample project\\", IdHelper.GetProjectPath(settings, project));
            Assert.Equal(settings.OutputFolder + "2 - Sample project\\2 - Sample task\\", IdHelper.GetSessionPath(settings, project, session));

            // Each next id is one above the highest now in use: project 2, session 2 and task 2,
            // so all three give 3.
            Assert.Equal(3, IdHelper.NextProjectId(projects));
            Assert.Equal(3, IdHelper.NextSessionId(projects));
            Assert.Equal(3, IdHelper.NextTaskId(projects));
        }

        [Fact]
        public void NextIdsStartAboveTheHighestInUse()
        {
            Assert.Equal(2, IdHelper.NextProjectId(projects));
            Assert.Equal(2, IdHelper.NextSessionId(projects));
            Assert.Equal(1, IdHelper.NextTaskId(projects));

            Project project = new Project() { Id = 7 };
            project.Sessions.Add(new Session() { Id = 9 });
            project.Sessions[0].Tasks.Add(new SessionFile() { Id = 12 });
            projects.Add(project);
            // Project 4 has no sessions and comes after project 7. The next ids still follow the
            // highest anywhere: 7+1, 9+1 and 12+1.
            projects.Add(new Project() { Id = 4 });

            Assert.Equal(8, IdHelper.NextProjectId(projects));
            Assert.Equal(10, IdHelper.NextSessionId(projects));
            Assert.Equal(13, IdHelper.NextTaskId(projects));
        }

        [Fact]
        public void FolderNameCutsTheNameAtTwentyCharacters()
        {
            // RenameAllProjects and RenameProjectFolders match folders on the id and the first
            // 20 characters of the name, trimmed.
            Assert.Equal("5 - Twenty characters ok", new Project() { Id = 5, Name = "Twenty characters ok and more" }.FolderName);
            Assert.Equal("3 - Short", new Session() { Id = 3, Name = "Short" }.FolderName);
            // The first 20 characters are 'Ends in a space' followed by five spaces, and the trim
            // drops the spaces.
            Assert.Equal("4 - Ends in a space", new Session() { Id = 4, Name = "Ends in a space      and more" }.FolderName);
        }

        [Fact]
        public void ProjectsSurviveSaveAndLoad()
        {
            Session session = CreateSample();
            session.Duration = 61000;
            session.DataFilePath = settings.OutputFolder + "bin.d";
            session.logData.Add(new TestTask() { ikey = 3, SessionKey = session.Id, Title = "Logged", Type = 1 });

            // As SaveProjects writes and LoadProjects reads the projects file.
            string json = JsonConvert.SerializeObject(projects);
            ObservableCollection<Project> loaded = JsonConvert.DeserializeObject<ObservableCollection<Project>>(json);

            // FolderName and HasRecording are JsonIgnore'd, so they are worked out again after
            // loading. Equal folder names show that Id and Name came back.
            Assert.DoesNotContain("FolderName", json);
            Assert.DoesNotContain("HasRecording", json);
            Project project = Assert.Single(loaded);
            Assert.Equal(projects[0].FolderName, project.FolderName);
            Assert.Equal("Description", project.Description);
            Session back = Assert.Single(project.Sessions);
            Assert.Equal(session.FolderName, back.FolderName);
            Assert.Equal("Session description", back.Description);
            Assert.Equal(61000, back.Duration);
            Assert.Equal(session.DataFilePath, back.DataFilePath);
            Assert.Equal(new[] { "First", "Second" }, new[] { back.Tasks[0].Description, back.Tasks[1].Description });
            Assert.Equal(2, back.Tasks[1].SortOrder);
            Assert.Equal("Logged", Assert.Single(back.logData).Title);
        }

        [Fact]
        public void CopyGivesANewSessionIdAndNewTaskIds()
        {
            Session session = CreateSample();

            // Session 2 is the highest session and tasks 1 and 2 are in use, so the copy gets
            // session 3 and tasks 3 and 4.
            Session copy = session.Copy(projects);
            // Copy does not add the session to a project. This overload puts it into the project
            // and creates its folder, as the count and directory checks below confirm.
            IdHelper.CreateSession(settings, projects[0], copy);

            Assert.Equal(3, copy.Id);
            Assert.Equal(session.Name, copy.Name);
            Assert.Equal(session.Description, copy.Description);
            Assert.Equal(new[] { 3, 4 }, new[] { copy.Tasks[0].Id, copy.Tasks[1].Id });
            Assert.Equal(new[] { "First", "Second" }, new[] { copy.Tasks[0].Description, copy.Tasks[1].Description });
            Assert.All(copy.Tasks, task => Assert.Equal(3, task.SessionId));
            Assert.Equal(new[] { 1, 2 }, new[] { session.Tasks[0].Id, session.Tasks[1].Id });
            Assert.Equal(2, projects[0].Sessions.Count);
            Assert.True(Directory.Exists(settings.OutputFolder + "2 - Sample project\\3 - Sample task"));
        }

        [Fact]
        public void HasRecordingOnlyOnceTheDataFileIsOnDisk()
        {
            Session session = CreateSample();
            // The sample has no DataFilePath yet, so the empty-path check alone makes this false.
            Assert.False(session.HasRecording);

            session.DataFilePath = IdHelper.GetSessionPath(settings, projects[0], session) + "bin.d";
            Assert.False(session.HasRecording);

            File.WriteAllText(session.DataFilePath, "recorded");
            Assert.True(session.HasRecording);
        }
    }
}
