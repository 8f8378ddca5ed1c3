/*
 * Observable list of Project objects that adds nothing to ObservableCollection.
 */
using System.Collections.ObjectModel;

namespace UsabilityStudio
{
    public class ProjectCollection : ObservableCollection<Project>
    {
    }
}
