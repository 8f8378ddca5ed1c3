using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace UsabilityStudio
{
    /// <summary>
    /// A usability project; its sessions are kept in its folder under CodecSettings.OutputFolder.
    /// </summary>
    public class Project
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public ObservableCollection<Session> Sessions { get; set; } = new ObservableCollection<Session>();

        /// <summary>
        /// "&lt;Id&gt; - &lt;Name&gt;", the name cut to 20 characters, as RenameAllProjects builds and
        /// matches the project folders.
        /// </summary>
        [JsonIgnore]
        public string FolderName
        {
            get { return Id + " - " + (20 < Name.Length ? Name.Substring(0, 20) : Name).Trim(); }
        }
    }
}
