/*
 * Gathers diagnostic and crash information and sends it over HTTP, and reads values from the
 * registry and from the user's roaming application data folder. Decrypt turns the Base64
 * ciphertexts embedded in the code into the paths, URLs, headers and message text used at run
 * time, so most literals pass through it. SendBugReport gathers installed .NET versions,
 * registration details, the assembly version, OS, culture and a user id, encrypts the assembled
 * text with CryptoHelper and hands it to PostData. sendCrashReport instead serializes a
 * CrashReport to JSON and Base64 before posting, and both reporting methods then ask the WPF
 * application to shut down.
 */
namespace UsabilityStudio.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Data.SQLite;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.Text;
    using System.Web;
    using System.Windows;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using UsabilityStudio.ServiceClasses;

    public class DiagnosticsHelper
    {
        /// <summary>
        /// The key phrase of the program's hidden strings; CryptoHelper encrypts with it too.
        /// </summary>
        internal const string KeyPhrase = "YOUR_STRING_KEY";

        #region Methods

        /// <summary>
        /// Takes Base64 text and returns UTF-8 plain text. Invalid Base64 raises FormatException,
        /// and ciphertext made with another key or padding raises CryptographicException; neither
        /// is caught here, so the exception reaches every caller.
        /// </summary>
        public static string Decrypt(string strin)
        {
            #region SIP: REA20

            byte[] keyHash;

            byte[] loadbase64string = Convert.FromBase64String(strin);
            var p = KeyPhrase;

            // The key is the 16-byte MD5 digest of the key phrase's UTF-8 bytes, and TripleDES
            // accepts 16 bytes as a two-key key, so the same phrase always yields the same key.
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            keyHash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(p));
            md5.Clear();

            var tripleDes = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
            tripleDes.Key = keyHash;
            // ECB and PKCS7 have to match the encrypting side; ECB uses no IV, so equal plain-text
            // blocks give equal cipher blocks.
            tripleDes.Mode = System.Security.Cryptography.CipherMode.ECB;
            tripleDes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            var ICryptoTransform = tripleDes.CreateDecryptor();
            // The whole buffer is decrypted in one call and the PKCS7 padding is stripped, so the
            // result is 1 to 8 bytes shorter than the ciphertext.
            byte[] resultArray = ICryptoTransform.TransformFinalBlock(loadbase64string, 0, loadbase64string.Length);
            tripleDes.Clear();
            return System.Text.Encoding.UTF8.GetString(resultArray);

#endregion SIP: REA20
        }

        /// <summary>
        /// The TryReadRegistryValue.
        /// </summary>
        /// <param name="hive">The hive<see cref="RegistryHive"/>.</param>
        /// <param name="keyPath">The keyPath<see cref="string"/>.</param>
        /// <param name="value">The value<see cref="string"/>.</param>
        /// <param name="kind">The kind<see cref="RegistryValueKind"/>.</param>
        /// <param name="data">The data.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public static bool TryReadRegistryValue<T>(RegistryHive hive, string keyPath, string value, RegistryValueKind kind, out T data)
        {
            // data is set first so that every false return leaves it at default(T), for example 0
            // for int or null for string.
            data = default(T);

            // An empty machine name opens the hive on the local computer. Each using statement
            // wraps the if statement after it, so each key that was opened is disposed whether or
            // not the lookup succeeds.
            using (var baseKey = RegistryKey.OpenRemoteBaseKey(hive, string.Empty))
            if (null != baseKey)
            {
                using (var subKey = baseKey.OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadSubTree))
                if (null != subKey)
                {
                    // A missing value comes back as the supplied null, which ends the lookup with
                    // false.
                    var rawValue = subKey.GetValue(value, null);
                    if (null != rawValue)
                    {
                        var valueKind = subKey.GetValueKind(value);
                        // The stored kind must equal the requested kind exactly, so asking for
                        // String finds nothing when the value is stored as ExpandString.
                        if (kind == valueKind)
                        {
                            // ChangeType with the invariant culture turns the raw object into T;
                            // for example, a DWord read as long gives the same number. A T that
                            // the value can't convert to throws an exception instead of returning
                            // false.
                            data = (T)Convert.ChangeType(rawValue, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The ReadUserId.
        /// </summary>
        /// <returns>The <see cref="string"/>.</returns>
        private static string ReadUserId()
        {
            // The path is built by plain concatenation, so any separator has to come from the
            // decrypted suffix; the same holds for the file name below.
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + Decrypt("og3SuK3nakj5nUbmDpfwSKqZ30Sxoarg");
            if (System.IO.Directory.Exists(folder))
            {
                string file = folder + Decrypt("yfC+wtR2qlM=");
                if (System.IO.File.Exists(file))
                {
                    // The file is read as UTF-16 and only its first line is used. An empty file
                    // gives null from ReadLine, while a missing folder or file gives the empty
                    // string.
                    System.IO.StreamReader sr = new System.IO.StreamReader(file, Encoding.Unicode);
                    string userId = sr.ReadLine();
                    sr.Close();
                    return userId;
                }
            }

            return "";
        }

        /// <summary>
        /// The PostData.
        /// </summary>
        /// <param name="data">The data<see cref="string"/>.</param>
        /// <param name="error">The error<see cref="string"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public static string PostData(string data, ref string error)
        {
            // ASCII encoding turns every character above 127 into '?', so the data has to be ASCII
            // already, as URL-encoded or Base64 text is.
            var encoding = new System.Text.ASCIIEncoding();

            // The decrypted prefix goes in front of the caller's data to form the request body.
            string postData = Decrypt("w2BW+9Rbc00=") + data;
            byte[] bytes = encoding.GetBytes(postData);
            // Creating and configuring the request sits outside the try, so a failure here reaches
            // the caller as an exception and not through error.
            System.Net.HttpWebRequest request = System.Net.WebRequest.Create(Decrypt("A/rc0dbnO/4/V/4XpuAjZ69VfZLULWOIHFJOBiZ+sIY=")) as System.Net.HttpWebRequest;
            request.Method = Decrypt("P2gR9TTzpjI=");
            request.ContentType = Decrypt("YycO3Y/rwh4e8ZKJPtIFNsE7BMLFE/PCNI3vYr3Bne+a6ZHJowKlTg==");
            // With ASCII, the byte count equals the character count of the body.
            request.ContentLength = bytes.Length;

            string response = "";
            try
            {
                // Everything from opening the stream on is inside the try, so network failures
                // appear only through error and the method returns an empty response.
                // The using blocks close the request stream and the response when a write or a read
                // fails too.
                using (System.IO.Stream stream2 = request.GetRequestStream())
                {
                    stream2.Write(bytes, 0, bytes.Length);
                    stream2.Close();
                }
                using (System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    System.IO.Stream stream = webResponse.GetResponseStream();
                    // The response is decoded with the encoding whose name is stored encrypted; an
                    // unknown name throws and is reported through error like a network failure.
                    System.Text.Encoding encode = System.Text.Encoding.GetEncoding(Decrypt("pqTwPHebwLc="));

                    // Pipes the stream to a higher level stream reader with the required encoding format.
                    System.IO.StreamReader readStream = new System.IO.StreamReader(stream, encode);
                    response = readStream.ReadToEnd();

                    readStream.Close();
                    stream.Close();
                    webResponse.Close();
                }
            }
            catch (Exception e)
            {
                // error is written only on failure; callers here pass an empty string, so a
                // non-empty value afterwards means the request failed.
                error = e.Message;
                // An error status comes as a WebException whose response is still open.
                (e as System.Net.WebException)?.Response?.Close();
            }

            // The response is empty when anything failed and holds the full response text
            // otherwise.
            return response;
        }

        /// <summary>
        /// The SendBugReport.
        /// </summary>
        /// <param name="message">The message<see cref="string"/>.</param>
        /// <param name="stack">The stack<see cref="string"/>.</param>
        public static void SendBugReport(string message, string stack)
        {
            //  Gather system informations
            string frameworks = Decrypt("BitsHgYnLM3GF6QOs0F1EjKcLPKhTLQH");
            // Each installed version is appended with a trailing CRLF, and a separator line then
            // closes the block.
            Collection<Version> versions = InstalledDotNetVersions();
            foreach (var version in versions)
            {
                frameworks += version.ToString() + "\r\n";
            }

            frameworks += "\r\n---\r\n";

            RegistrationInfo registration = new RegistrationInfo();
            var contact = "";
            // Registered users are identified as name (email); otherwise a fixed decrypted text
            // takes their place.
            if (true == registration.IsRegistered)
                contact = registration.RegisteredName + " (" + registration.RegisteredEmail + ")";
            else
                contact = Decrypt("KoIbKk2r5zFcyZVLonb/qw==");
            // The version is read from the file of the assembly loaded by its decrypted name; if
            // that assembly can't be loaded, an exception is thrown.
            System.Version myVersion = System.Reflection.AssemblyName.GetAssemblyName(System.Reflection.Assembly.Load(Decrypt("ClIYIQla6+n6kcJ82R3/tQ==")).Location).Version;
            string strCulture = System.Globalization.CultureInfo.CurrentCulture.Name;
            OperatingSystem os = Environment.OSVersion;
            string os_stats = os.VersionString + " SP " + os.ServicePack + Decrypt("kJS36gZiyWnKBimqP8YwcQ==") + os.Platform;

            // The message gains its sections in this order: frameworks with the application
            // version, OS details with the culture, the user id from ReadUserId, and then a stack
            // header.
            message = message + "\r\n\r\n" + Decrypt("b+/Xw9iWoWfiIPBEhtReUg==") + "\r\n" + frameworks + "\r\n" + Decrypt("4GJlPobiSTFyrsbzkXTU4AsB6azpOtOh") + myVersion.ToString();
            message = message + "\r\n" + Decrypt("UhBT0pD/6zDA3J/uXNIeUw==") + "\r\n" + os_stats + "\r\n" + Decrypt("mQ6x0kZyFFqD8qzg9VFJtA==") + strCulture;
            message = message + "\r\n" + Decrypt("a2euj/cfc2eD8qzg9VFJtA==") + ReadUserId();
            message += "\r\n\r\n- - - Stack - - -\r\n\r\n";

            // Both parts are URL-encoded before they go into the payload, so line breaks become
            // %0D%0A and spaces become '+'. This keeps the body ASCII for PostData.
            stack = HttpUtility.UrlEncode(stack);
            message = HttpUtility.UrlEncode(message);
            System.Net.WebClient client = new System.Net.WebClient();
            client.Headers.Add(Decrypt("GSoXxmyhZ0+uApHh3RmyrA=="), Decrypt("Xt/9Cs5snVX5ZJYCbnj/fg=="));
            var p = Decrypt("QSY23y0JRer81olYxG4V6UA3GR66OwdJWWgYxzxSzxQ533lle/gtUeSDFcDhRfrDzExt+Gl13Abbx+P4r5gdVykRvkJiCKo3UN0v0IFw4DHAnGJx6u1AkhdzcUJ1TMhgYRaPcTg6A645FqQ5DwouAQ==") + os_stats + Decrypt("N6YfYQykaXH1rXIK2amOhryK7e7x3oWF") + myVersion.ToString() + Decrypt("ZNH/MQzKNNbArg9261q9rdBLnoZvqrpC") + message + stack + Decrypt("mthLXWyaqQwa1irjxHkbrqqhq9vAGOzeN6YfYQykaXH1rXIK2amOhmyat4pjvRnIYiL5o6vmcpY=");
            // The whole payload, including the encoded message and stack, is encrypted before it
            // is posted.
            var encrypted = CryptoHelper.Encrypt(p);

            var error = "";
            var response = PostData(encrypted, ref error);
            // Shutdown runs whether or not the post succeeded; the null check lets this method run
            // without a WPF application object.
            if (null != Application.Current)
                Application.Current.Shutdown();
        }

        /// <summary>
        /// The InstalledDotNetVersions.
        /// </summary>
        /// <returns>The <see cref="Collection{Version}"/>.</returns>
        public static Collection<Version> InstalledDotNetVersions()
        {
            // The collection stays empty when the NDP key is missing.
            Collection<Version> versions = new Collection<Version>();

            var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");
            if (key != null)
            {
                var subKeyNames = key.GetSubKeyNames();
                foreach (var subKeyName in subKeyNames)
                {
                    // Unlike AddVersion, the subkey is not null-checked here, so a subkey that
                    // vanishes between listing and opening throws a NullReferenceException. Every
                    // key opened here is closed again.
                    using (var subKey = key.OpenSubKey(subKeyName))
                    using (var clientKey = subKey.OpenSubKey("Client"))
                    using (var fullKey = subKey.OpenSubKey("Full"))
                    {
                        // Each subkey is checked at three levels: its own, Client and Full.
                        // AddVersion ignores null keys and skips versions it already has, so a
                        // version listed under both Client and Full appears once.
                        AddVersion(subKey, subKeyName, versions);
                        AddVersion(clientKey, subKeyName, versions);
                        AddVersion(fullKey, subKeyName, versions);
                    }
                }
                key.Close();
            }

            return versions;
        }

        /// <summary>
        /// The AddVersion.
        /// </summary>
        /// <param name="parentKey">The parentKey<see cref="RegistryKey"/>.</param>
        /// <param name="subVersionName">The subVersionName<see cref="string"/>.</param>
        /// <param name="versions">The versions<see cref="Collection{Version}"/>.</param>
        private static void AddVersion(RegistryKey parentKey, string subVersionName, Collection<Version> versions)
        {
            if (parentKey != null)
            {
                string install = Convert.ToString(parentKey.GetValue("Install"));
                // A key counts only when its Install value reads exactly "1"; a missing value
                // converts to the empty string and is skipped.
                if (install == "1")
                {
                    string version = Convert.ToString(parentKey.GetValue("Version"));
                    if (string.IsNullOrEmpty(version))
                    {
                        // When there is no Version value, the subkey name is used with a leading
                        // 'v' removed.
                        if (subVersionName.StartsWith("v"))
                            version = subVersionName.Substring(1);
                        else
                            version = subVersionName;
                    }

                    // new Version needs at least a major and a minor part, so "4" throws
                    // ArgumentException, while "v2.0.50727" gives 2.0.50727.
                    Version ver = new Version(version);
                    // Version equality treats unset parts as different from zero, so 4.0 and 4.0.0
                    // are added as two entries.
                    if (!versions.Contains(ver))
                        versions.Add(ver);
                }
            }
        }

        /// <summary>
        /// The GetBase64String.
        /// </summary>
        /// <param name="text">The text<see cref="string"/>.</param>
        /// <param name="enc">The enc<see cref="Encoding"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public static string GetBase64String(string text, Encoding enc)
        {
            // For example, "Hi" in UTF-8 is the bytes 0x48 0x69, which encode to "SGk=".
            var bytes = enc.GetBytes(text);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// The GetFromBase64String.
        /// </summary>
        /// <param name="text">The text<see cref="string"/>.</param>
        /// <param name="enc">The enc<see cref="Encoding"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public static string GetFromBase64String(string text, Encoding enc)
        {
            // This is the inverse of GetBase64String when the same encoding is passed; invalid
            // Base64 throws FormatException.
            var bytes = Convert.FromBase64String(text);
            return enc.GetString(bytes);
        }

        /// <summary>
        /// The sendCrashReport.
        /// </summary>
        /// <param name="report">The report<see cref="CrashReport"/>.</param>
        public static void sendCrashReport(CrashReport report)
        {
            // The report is serialized to JSON and its UTF-8 bytes are Base64-encoded, so the text
            // placed in the body is plain ASCII.
            var base64 = GetBase64String(JsonConvert.SerializeObject(report), Encoding.UTF8);
            // Any exception from building or posting the report is swallowed, so execution still
            // reaches Shutdown.
            try
            {
                System.Net.WebClient client = new System.Net.WebClient();
                // The Base64 text is wrapped between two decrypted fragments, and PostData then
                // adds its own prefix in front.
                var postData = Decrypt("umznVopanvsYteFGf8IjJVwR9F/Rgyd/T+ZvSGDTObskqsxAfSJ/eaCaMZlDP86d") + base64 + Decrypt("ZQZeg3lvBIxCAoSQb7aXxbgPKllvzNvz");
                var error = "";
                var response = PostData(postData, ref error);
            }
            catch (Exception)
            {
            }

            // Shutdown follows whether or not the report was sent.
            Application.Current.Shutdown();
        }

        #endregion
    }
}
