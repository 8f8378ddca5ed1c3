using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;

namespace UsabilityStudio
{
    /// <summary>
    /// A test session of a project: its tasks and the files the recorder left in its folder.
    /// </summary>
    public class Session
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Started { get; set; } = "";
        /// <summary>
        /// Length of the recording in milliseconds.
        /// </summary>
        public int Duration { get; set; }
        /// <summary>
        /// 0 while the session is open; CreateSession starts every session with it.
        /// </summary>
        public int Status { get; set; }
        public ObservableCollection<SessionFile> Tasks { get; set; } = new ObservableCollection<SessionFile>();
        public string DataFilePath { get; set; } = "";
        public string EventsFilePath { get; set; } = "";
        public string MasterScreenRecordName { get; set; } = "";
        public string HelperScreenRecordName { get; set; } = "";
        public string TestLoggerName { get; set; } = "";
        public int TaskCount { get; set; }
        public int TimeLimit { get; set; }
        public ObservableCollection<TestTask> logData { get; set; } = new ObservableCollection<TestTask>();

        [JsonIgnore]
        public string FolderName
        {
            get { return IdHelper.FolderName(Id, Name); }
        }

        /// <summary>
        /// True once the recorder's data file is on disk.
        /// </summary>
        [JsonIgnore]
        public bool HasRecording
        {
            get { return !string.IsNullOrEmpty(DataFilePath) && File.Exists(DataFilePath); }
        }

        [JsonIgnore]
        public bool IsOpen
        {
            get { return 0 == Status; }
        }

        /// <summary>
        /// A new session with the next free id, the same name and description, and copies of the
        /// tasks under new task ids. The caller adds it to a project.
        /// </summary>
        public Session Copy(ObservableCollection<Project> projects)
        {
            Session copy = new Session();
            copy.Id = IdHelper.NextSessionId(projects);
            copy.Name = Name;
            copy.Description = Description;
            // The copies are not in any project yet, so the ids go on counting from the first.
            int taskId = IdHelper.NextTaskId(projects);
            foreach (SessionFile task in Tasks)
            {
                copy.Tasks.Add(new SessionFile() { Id = taskId++, SessionId = copy.Id, SortOrder = task.SortOrder, Description = task.Description, TimeLimit = task.TimeLimit });
            }
            return copy;
        }
    }
}
