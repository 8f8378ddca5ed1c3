using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace UsabilityStudio
{
    /// <summary>
    /// Picks a folder with the Windows Forms folder browser, owned by a WPF window.
    /// </summary>
    public class FolderPickerDialog
    {
        public string Title { get; set; } = "";
        public string InitialFolder { get; set; } = "";
        public string SelectedPath { get; private set; } = "";

        /// <summary>
        /// True when a folder was picked; SelectedPath then holds it.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = Title;
                dialog.SelectedPath = InitialFolder;
                Forms.NativeWindow ownerWindow = new Forms.NativeWindow();
                ownerWindow.AssignHandle(new WindowInteropHelper(owner).Handle);
                try
                {
                    if (Forms.DialogResult.OK != dialog.ShowDialog(ownerWindow)) return false;
                }
                finally
                {
                    ownerWindow.ReleaseHandle();
                }
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
