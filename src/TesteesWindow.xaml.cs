using System.Collections.ObjectModel;
using System.Windows;
using UsabilityStudio.Classes;

namespace UsabilityStudio
{
    /// <summary>
    /// Lists the testees and adds, edits (in the grid) and removes them. The collection is the
    /// caller's own, so the changes are seen wherever it is shown.
    /// </summary>
    public partial class TesteesWindow : Window
    {
        /// <summary>
        /// Key of the testee collection in Resources, which the grid shows.
        /// </summary>
        public static readonly string TesteesKey = DiagnosticsHelper.Decrypt("aqQJG3OVb1X6e7l8bJ6gOg==");

        private ObservableCollection<Testee> testees;

        public SQLiteDb Db { get; set; }

        public TesteesWindow(ObservableCollection<Testee> testees)
        {
            InitializeComponent();
            this.testees = testees;
            Resources[TesteesKey] = testees;
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            int ikey = 1;
            foreach (Testee testee in testees)
                if (ikey <= testee.ikey) ikey = testee.ikey + 1;
            Testee added = new Testee() { ikey = ikey, Name = Properties.Resources.TextUnnamed };
            testees.Add(added);
            testeesGrid.SelectedItem = added;
            testeesGrid.ScrollIntoView(added);
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            testees.Remove(testeesGrid.SelectedItem as Testee);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
