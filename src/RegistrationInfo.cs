using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using UsabilityStudio.Classes;

namespace UsabilityStudio
{
    /// <summary>
    /// The registration of this copy (name, email, product key and activation code) and this
    /// machine's identity. It is kept under the registry key the licence code reads the trial key
    /// from; every property reads the stored value when asked, so an instance always shows the
    /// registration as it is now.
    /// </summary>
    public class RegistrationInfo
    {
        /// <summary>
        /// The registry key (under the current user) the licence code reads the trial key from.
        /// </summary>
        private static string KeyPath
        {
            get { return DiagnosticsHelper.Decrypt("Vjrhx8+0x3KiDdK4redqSPmdRuYOl/BIXMmVS6J2/6s="); }
        }

        public RegistrationInfo()
        {
        }

        /// <summary>
        /// Stores the registration the server has accepted.
        /// </summary>
        public RegistrationInfo(string name, string productKey, string activationCode)
        {
            Store("RegisteredName", name);
            Store("ProductKey", productKey);
            Store("ActivationCode", activationCode);
        }

        public string RegisteredName
        {
            get { return Read("RegisteredName"); }
        }

        public string RegisteredEmail
        {
            get { return Read("RegisteredEmail"); }
            set { Store("RegisteredEmail", value); }
        }

        public string ProductKey
        {
            get { return Read("ProductKey"); }
        }

        public string ActivationCode
        {
            get { return Read("ActivationCode"); }
        }

        /// <summary>
        /// The 32-character trial key the main window stores for this machine.
        /// </summary>
        public string MachineKey
        {
            get { return Read(DiagnosticsHelper.Decrypt("4pi6n0VDIow=")); }
        }

        /// <summary>
        /// Registered when name, email, product key and activation code are all stored.
        /// </summary>
        public bool IsRegistered
        {
            get { return "" != RegisteredName && "" != RegisteredEmail && "" != ProductKey && "" != ActivationCode; }
        }

        public bool Status
        {
            get { return IsRegistered; }
        }

        /// <summary>
        /// Removes the stored registration.
        /// </summary>
        public void Clear()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath, true);
            if (null == key) return;
            key.DeleteValue("RegisteredName", false);
            key.DeleteValue("RegisteredEmail", false);
            key.DeleteValue("ProductKey", false);
            key.DeleteValue("ActivationCode", false);
            key.Close();
        }

        /// <summary>
        /// A 32-character key made from the seed: the MD5 of its UTF-8 bytes in lowercase hex.
        /// </summary>
        public string GenerateKey(string seed)
        {
            return Md5Hex(Encoding.UTF8.GetBytes(seed), "x2");
        }

        /// <summary>
        /// This machine's identity from WMI: the processor id and the serial numbers of the board
        /// and the BIOS.
        /// </summary>
        public static string hardwareInfo()
        {
            return ReadWmi("Win32_Processor", "ProcessorId") + ReadWmi("Win32_BaseBoard", "SerialNumber") + ReadWmi("Win32_BIOS", "SerialNumber");
        }

        /// <summary>
        /// The hardware identity as the update check sends it: the MD5 of its bytes in hex.
        /// </summary>
        public static string EncodeHardwareId(string hardwareId, Encoding encoding)
        {
            return Md5Hex(encoding.GetBytes(hardwareId), "X2");
        }

        /// <summary>
        /// URL-safe Base64 of the text's bytes ('-' and '_' instead of '+' and '/').
        /// </summary>
        public static string Encode(string text, Encoding encoding)
        {
            return Convert.ToBase64String(encoding.GetBytes(text)).Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Reverses Encode.
        /// </summary>
        public static string Decode(string text, Encoding encoding)
        {
            return encoding.GetString(Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/')));
        }

        /// <summary>
        /// The MD5 of the bytes, each byte written with the format ("x2" or "X2").
        /// </summary>
        private static string Md5Hex(byte[] data, string format)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte value in md5.ComputeHash(data))
                    hex.Append(value.ToString(format));
                return hex.ToString();
            }
        }

        private static string ReadWmi(string wmiClass, string property)
        {
            string value = "";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
            {
                foreach (ManagementBaseObject item in searcher.Get())
                    value += Convert.ToString(item[property]).Trim();
            }
            return value;
        }

        private static string Read(string valueName)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath);
            if (null == key) return "";
            string value = Convert.ToString(key.GetValue(valueName));
            key.Close();
            return value;
        }

        private static void Store(string valueName, string value)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(valueName, value ?? "");
            key.Close();
        }
    }
}
