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

        [JsonIgnore]
        public string FolderName
        {
            get { return IdHelper.FolderName(Id, Name); }
        }
    }
}
