using System.Collections.ObjectModel;

namespace UsabilityStudio
{
    /// <summary>
    /// What the main window shows and binds to: the projects, the testees and whether loading has
    /// finished (SaveProjects writes nothing before that).
    /// </summary>
    public class AppData
    {
        public ObservableCollection<Project> allProjects { get; set; } = new ObservableCollection<Project>();
        public ObservableCollection<Testee> allTestees { get; set; } = new ObservableCollection<Testee>();
        public bool isReady { get; set; }
    }
}
