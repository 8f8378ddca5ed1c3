using System.Windows.Controls;

namespace UsabilityStudio
{
    /// <summary>
    /// A media element that only code drives: it opens, plays, pauses and stops when told to.
    /// </summary>
    public class MediaTrack : MediaElement
    {
        public MediaTrack()
        {
            LoadedBehavior = MediaState.Manual;
            UnloadedBehavior = MediaState.Manual;
        }
    }
}
