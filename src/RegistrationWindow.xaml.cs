/*
 * Collects an email and product key, sends them with hardware info to a server through WebClient,
 * and checks the reply before reporting registration status. OnFieldTextChanged keeps the Register
 * button disabled until both fields hold non-blank text, and OnWindowLoaded starts it disabled.
 * OnRegisterClick builds the request URL from decrypted fragments and encoded values, turns the
 * reply bytes into a string, splits it on '|', and passes its first part to ValidateCode, which
 * uses ParseErrorCode to pick two positions to compare. An even ValidateCode result leads to a
 * RegistrationInfo being built from the reply parts. A freshly constructed RegistrationInfo then
 * decides which message is shown.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Security.Cryptography;
using System.IO;

namespace UsabilityStudio
{
    /// <summary>
    /// Interaction logic for RegistrationWindow.xaml
    /// </summary>
    public partial class RegistrationWindow : Window
    {
        private CodecSettings options;
        public CodecSettings ParentWindow
        {
            get { return options; }
            set { options = value; }
        }

        /// <summary>
        /// Stays false until OnRegisterClick gets past the web request without a WebException;
        /// callers read it through Result.
        /// </summary>
        private Boolean _result = false;

        public Boolean Result
        {
            get { return _result; }
        }


        public RegistrationWindow()
        {
            InitializeComponent();
            this.EmailField.Text = "";
            this.ProductKeyField.Text = "";
        }

        private void OnRegisterClick(object sender, RoutedEventArgs e)
        {
            // Values are trimmed before encoding, matching the trimmed key and email passed to
            // RegistrationInfo further down.
            String encodedEmail = RegistrationInfo.Encode(this.EmailField.Text.Trim(), Encoding.UTF8);
            String encodedKey = RegistrationInfo.Encode(this.ProductKeyField.Text.Trim(), Encoding.UTF8);
            String encodedHardware = RegistrationInfo.Encode(RegistrationInfo.hardwareInfo(), Encoding.UTF8);

            WebClient client = new WebClient();
            client.Headers.Add(Classes.DiagnosticsHelper.Decrypt("GSoXxmyhZ0+uApHh3RmyrA=="), Classes.DiagnosticsHelper.Decrypt("E7GojUieD4qo7iyHMrqbBmIi+aOr5nKW"));
            Byte[] response = null;

            try
            {
                // The URL is built from decrypted fragments with the three encoded values between
                // them; a WebException shows its message and returns early, leaving Result false.
                response = client.DownloadData(
                    Classes.DiagnosticsHelper.Decrypt("7kMuIK6G51rdD4PGN9XSBdWCSaJLaO+u5yBYFB0DZ9TL6AmgNBU1aA==") +
                    encodedEmail +
                    Classes.DiagnosticsHelper.Decrypt("8UumljKxYic=") +
                    encodedKey +
                    Classes.DiagnosticsHelper.Decrypt("Ohm1r8wHmuk=") +
                    encodedHardware +
                    Classes.DiagnosticsHelper.Decrypt("5W4hAebkN9o=") +
                    Classes.DiagnosticsHelper.Decrypt("/KOwjzHqUuk=")
                    );
            }
            catch (WebException exc)
            {
                MessageBox.Show(exc.Message, Properties.Resources.TextUsabilityStudio,
                                    MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (null != response)
            {
                StringBuilder builder = new StringBuilder();
                for (int docInt = 0; docInt < response.Length; docInt++)
                {
                    // Each byte becomes one char directly, so the reply is read byte by byte
                    // rather than decoded as UTF-8.
                    builder.Append(((char)response[docInt]).ToString());
                }

                String answer = builder.ToString();
                String [] parts = new String[10];

                // Without a '|', parts stays an array of ten nulls and answer keeps the whole
                // reply.
                if (answer.Contains("|"))
                {
                    parts = answer.Split('|');
                    answer = parts[0];
                }

                int validation = ValidateCode(answer);
                // ValidateCode returns 160 only when every check passes, while its other results
                // (1, 159 and 313) are odd, so an even value means the code passed.
                if (0 == validation % 2)
                {
                    // The second reply part is decoded twice before it is used.
                    parts[1] = RegistrationInfo.Decode(parts[1], Encoding.UTF8);
                    parts[1] = RegistrationInfo.Decode(parts[1], Encoding.UTF8);
                    var registration = new RegistrationInfo(parts[1], this.ProductKeyField.Text.Trim(), parts[2]);
                    registration.RegisteredEmail = this.EmailField.Text.Trim();
                }
            }

            // The outcome message depends on this newly constructed RegistrationInfo, not on the
            // local registration above, and _result is set true whatever it holds.
            var info = new RegistrationInfo();
            _result = true;

            if (info.RegisteredName != null && info.ProductKey != null &&
                null != info.ActivationCode)
            {
                // All three fields must be non-empty for the success message and the window
                // closing; any empty one gives the invalid-code warning, and a null one shows no
                // message.
                if ("" == info.RegisteredName ||
                    "" == info.ProductKey ||
                    "" == info.ActivationCode)
                    MessageBox.Show(Properties.Resources.TextCodeInvalid, Properties.Resources.TextUsabilityStudio, MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                {
                    MessageBox.Show(Properties.Resources.TextCodeOk, Properties.Resources.TextUsabilityStudio, MessageBoxButton.OK, MessageBoxImage.Information);
                    this.Close();
                }
            }
        }

        public int ParseErrorCode(String code)
        {
            // Six specific one-character strings map to 10 through 15, and any other string goes
            // to short.Parse, which throws on non-numeric text.
            if (Classes.DiagnosticsHelper.Decrypt("T8iF8V2CGN4=") == code) return 10;
            if (Classes.DiagnosticsHelper.Decrypt("ADT8qWyzCR4=") == code) return 11;
            if (Classes.DiagnosticsHelper.Decrypt("jgA0yfJ5vpg=") == code) return 12;
            if (Classes.DiagnosticsHelper.Decrypt("mumRyaMCpU4=") == code) return 13;
            if (Classes.DiagnosticsHelper.Decrypt("PVBAXL/QuHQ=") == code) return 14;
            if (Classes.DiagnosticsHelper.Decrypt("vUxhGK2w5gA=") == code) return 15;
            return short.Parse(code);
        }

        public int ValidateCode(String code)
        {
            if ("" == code) return 1;
            // Only 160-character codes are checked further.
            if (160 != code.Length) return 159;
            String firstDigit = "";
            String secondDigit = "";
            firstDigit += code[128];
            secondDigit += code[127];
            // Example: characters at 128 and 127 parsing to 2 and 3 give firstIndex 90-10=80 and
            // secondIndex 80+12=92; values from 0 to 15 keep both indexes between 15 and 150.
            Int32 firstIndex = 90 - ParseErrorCode(firstDigit) * 5;
            Int32 secondIndex = firstIndex + ParseErrorCode(secondDigit) * 4;
            // A mismatch returns 160*2-7=313.
            if (code[firstIndex] != code[secondIndex]) return (code.Length * 2) - 7;
            return code.Length;
        }

        public String ComputeMd5Hash(String code)
        {
            MD5 md5 = MD5.Create();

            Byte[] provInt = md5.ComputeHash(Encoding.Default.GetBytes(code));
            StringBuilder docStream = new StringBuilder();
            for (int i = 0; i < provInt.Length; i++)
                docStream.Append(provInt[i].ToString(Classes.DiagnosticsHelper.Decrypt("MvNlXIrPL/M=")));

            return docStream.ToString();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (Key.Escape == e.Key) this.Close();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(EmailField);
            // Disabled on load so Register stays off until OnFieldTextChanged sees both fields
            // filled.
            this.RegisterButton.IsEnabled = false;
        }

        private void OnFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // Whitespace-only input counts as empty, matching the trimming in OnRegisterClick.
            if ("" == EmailField.Text.Trim() || "" == this.ProductKeyField.Text.Trim()) this.RegisterButton.IsEnabled = false;
            else this.RegisterButton.IsEnabled = true;
        }
    }
}
