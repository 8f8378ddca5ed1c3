/*
 * Asks a yes/no question in a window. The caller sets WindowTitle and Question before showing it,
 * the Loaded handler copies them onto the screen, and after the window closes the caller reads
 * IsYes. Only the Yes button sets IsYes to true; the No button and Escape set it false.
 */
using System.Windows;


namespace UsabilityStudio {
    /// <summary>
    /// Interaction logic for ConfirmDialog.xaml
    /// </summary>
    public partial class ConfirmDialog: Window {

        // ---------------------------------------------
        #region Properties
        public bool IsYes {
            get { return _isYes; }
            set { _isYes = value; }
        }
        /// <summary>
        /// Defaults to false, so closing the window any other way, such as from the title bar,
        /// reads as No.
        /// </summary>
        private bool _isYes = false;

        public string WindowTitle {
            get { return _windowTitle; }
            set { _windowTitle = value; }
        }
        private string _windowTitle = string.Empty;

        public string Question {
            get { return _quest; }
            set { _quest = value; }
        }
        private string _quest = string.Empty;

        #endregion Properties

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfirmDialog() {
            InitializeComponent();
        }

        // ---------------------------------------------
        #region Events
        private void btnYes_Click(object sender, RoutedEventArgs e) {
            IsYes = true;
            Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e) {
            IsYes = false;
            Close();
        }

        /// <summary>
        /// Runs once on load, so WindowTitle and Question must be set before the window is shown,
        /// and later changes are not displayed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            Title = WindowTitle;
            textQuestion.Text = Question;
        }

        /// <summary>
        /// Right arrow moves focus to No and Left arrow to Yes; arrows only move focus and do not
        /// answer.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {

            if (System.Windows.Input.Key.Escape == e.Key) {
                IsYes = false;
                Close();
            }

            if (System.Windows.Input.Key.Right == e.Key) {
                System.Windows.Input.Keyboard.Focus(btnNo);
            }

            if (System.Windows.Input.Key.Left == e.Key) {
                System.Windows.Input.Keyboard.Focus(btnYes);
            }
        }
        #endregion  Events

    }
}
