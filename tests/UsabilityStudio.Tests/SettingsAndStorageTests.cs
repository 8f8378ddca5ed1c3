/*
 * Each test builds what it needs and cleans up after itself; tests that touch the disk use a
 * uniquely named temporary folder. CodecSettings is exercised with no devices, and resource texts
 * are read straight from the embedded stream. The remaining tests check round trips: settings
 * line, database, Base64, hashing and encryption.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using UsabilityStudio.Classes;
using Xunit;

namespace UsabilityStudio.Tests
{
    /// <summary>
    /// The recording settings line, the older database, the registration's encodings and the
    /// bug report's encryption.
    /// </summary>
    public class SettingsAndStorageTests
    {
        [Fact]
        public void CodecSettingsAreCreatedHereWithTheirDefaults()
        {
            CodecSettings settings = new CodecSettings();

            // No compressor is installed here, so no codec is picked.
            Assert.Equal("", settings.CodecName);
            // A fresh CodecSettings holds 320 by 240 at 18 frames per second, an output folder
            // ending in a backslash, and an XVID compressor for video streams.
            Assert.Equal(320, settings.Width);
            Assert.Equal(240, settings.Height);
            Assert.Equal(18, settings.FrameRate);
            Assert.EndsWith("\\Usability Studio\\", settings.OutputFolder);
            Assert.Equal((uint)CodecSettings.MakeFourCC('v', 'i', 'd', 's'), settings.CompressOptions.fccType);
            Assert.Equal((uint)CodecSettings.MakeFourCC('X', 'V', 'I', 'D'), settings.CompressOptions.fccHandler);
        }

        [Fact]
        public void TextsTheCodeFillsInOrComparesAreEmbedded()
        {
            // Read from the stream Properties.Resources loads (its ResourceManager needs WPF's
            // assemblies to start, which Mono lacks).
            using (Stream stream = typeof(Project).Assembly.GetManifestResourceStream("UsabilityStudio.Properties.Resources.resources"))
            using (ResourceSet texts = new ResourceSet(stream))
            {
                // DeleteSelectedProject and DeleteSession put the name in with Replace("{%1}", name).
                Assert.Contains("{%1}", texts.GetString("QuestionDeleteProject"));
                Assert.Contains("{%1}", texts.GetString("QuestionDeleteTest"));
                // OnRunClick tells recording from idle by the record button's caption.
                Assert.Equal("Stop", texts.GetString("ButtonStop"));
                Assert.Equal("Record", texts.GetString("ButtonStartRecording"));
                // OnHelpClick starts the help page by this name beside the program.
                string programFolder = Path.GetDirectoryName(new Uri(typeof(Project).Assembly.CodeBase).LocalPath);
                // CodeBase is a file URI. LocalPath turns it into a path whose folder is where the
                // help file must sit.
                Assert.True(File.Exists(Path.Combine(programFolder, texts.GetString("HelpFileName"))));
            }
        }

        [Fact]
        public void CodecLookupCallsGetTheirInfoFilledIn()
        {
            // ICINFO is a class: only [In, Out] marshals what ICInfo and ICGetInfo write back.
            foreach (string name in new string[] { "ICInfo", "ICGetInfo" })
            {
                // Array.Find gives null if no parameter has the ICINFO type, and the next line
                // then throws, which also fails the test.
                ParameterInfo info = Array.Find(typeof(CodecSettings).GetMethod(name).GetParameters(), p => p.ParameterType == typeof(CodecSettings.ICINFO));
                Assert.True(info.IsIn && info.IsOut, name);
            }
        }

        [Fact]
        public void FourCCIsPackedLikeMakeFourCC()
        {
            Assert.Equal(CodecSettings.MakeFourCC('v', 'i', 'd', 's'), AviFile.mmioStringToFOURCC("vids", 0));
            // The first character goes into the lowest byte: 'v' 0x76, 'i' 0x69, 'd' 0x64 and 's'
            // 0x73, read from the top, give 0x73646976.
            Assert.Equal(0x73646976, AviFile.mmioStringToFOURCC("vids", 0));
            // Flag 0x10 is MMIO_TOUPPER, so 'dib' is upper-cased and the missing fourth character
            // becomes a space.
            Assert.Equal(CodecSettings.MakeFourCC('D', 'I', 'B', ' '), AviFile.mmioStringToFOURCC("dib", 0x10));
        }

        [Fact]
        public void SettingsLineSurvivesWritingAndParsing()
        {
            string folder = Path.Combine(Path.GetTempPath(), "us-settings-" + Guid.NewGuid().ToString("N"));
            CodecSettings written = new CodecSettings();
            written.OutputFolder = folder + "\\";
            // The name holds a colon, quotes and a line break, which the settings line must escape
            // to keep its fields apart.
            written.FileName = "take: \"one\"\r\nnext";
            // An empty suffix must come back empty and not be replaced by a default.
            written.Suffix = "";
            written.CodecName = "Xvid MPEG-4 Codec";
            written.Width = 1280;
            written.Height = 720;
            written.FrameRate = 25;

            string line = written.ToSettingsString();
            CodecSettings read = new CodecSettings();
            read.ParseSettings(line);

            // The fields are escaped, so only the seven separators split the line.
            Assert.Equal(6, line.Split(':').Length - 1);
            Assert.Equal(written.OutputFolder, read.OutputFolder);
            Assert.Equal(written.FileName, read.FileName);
            Assert.Equal("", read.Suffix);
            Assert.Equal("Xvid MPEG-4 Codec", read.CodecName);
            Assert.Equal(1280, read.Width);
            Assert.Equal(720, read.Height);
            Assert.Equal(25, read.FrameRate);
            // A missing output folder is created by ParseSettings.
            Assert.True(Directory.Exists(folder));
            Directory.Delete(folder);
        }

        [Fact]
        public void ParsedSettingsFallBackToDefaults()
        {
            string folder = Path.Combine(Path.GetTempPath(), "us-settings-" + Guid.NewGuid().ToString("N"));
            CodecSettings settings = new CodecSettings();
            settings.DefaultCodecName = "Default codec";

            // The brackets hold seven fields: the folder without its backslash, the name, a blank
            // suffix, a blank codec, the width, the height and a frame rate of 60.
            settings.ParseSettings("[" + folder + ":name: : :640:480:60]");

            Assert.Equal(folder + "\\", settings.OutputFolder);
            // The blank codec falls back to DefaultCodecName. The frame rate 60 is not kept and
            // the default 18 stays, while the width 640 is taken.
            Assert.Equal("Default codec", settings.CodecName);
            Assert.Equal(18, settings.FrameRate);
            Assert.Equal(640, settings.Width);
            Directory.Delete(folder);
        }

        [Fact]
        public void SQLiteDbRunsCommandsAndSelects()
        {
            string folder = Path.Combine(Path.GetTempPath(), "us-db-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The directory is restored in finally, so whichever directory the database code
            // leaves current, later tests start from the original one.
            string currentDirectory = Directory.GetCurrentDirectory();
            SQLiteDb db = new SQLiteDb();
            try
            {
                db.OpenDatabase(Path.Combine(folder, "projects.db"));
                Assert.True(db.ExecuteSqlCommand("CREATE TABLE project (id INTEGER, name TEXT, description TEXT)"));
                db.ExecuteSqlCommand("INSERT INTO project VALUES (4, 'First', 'One'), (9, 'Second', 'Two')");

                DataTable table = db.ExecuteSqlSelect("SELECT id, name, description FROM project ORDER BY id");

                Assert.Equal(2, table.Rows.Count);
                // Values are compared as text, so the checks hold whatever type the column's
                // values come back as.
                Assert.Equal("4", table.Rows[0].ItemArray[0].ToString());
                Assert.Equal("Second", table.Rows[1].ItemArray[1].ToString());
                // The next select replaces the rows of the last one.
                Assert.Empty(db.ExecuteSqlSelect("SELECT id FROM project WHERE id > 10").Rows);
                // A failing command throws SQLiteException instead of returning false.
                Assert.Throws<System.Data.SQLite.SQLiteException>(() => db.ExecuteSqlCommand("INSERT INTO missing VALUES (1)"));
            }
            finally
            {
                // The database is closed before the folder is deleted, since Windows will not
                // remove an open file.
                db.Close();
                Directory.SetCurrentDirectory(currentDirectory);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void GeneratedKeyHasThirtyTwoCharacters()
        {
            RegistrationInfo info = new RegistrationInfo();

            // The seed changes with the time, so the check is on shape: the MD5 written with x2
            // gives 32 lowercase hex digits.
            string key = info.GenerateKey(DateTime.Now.ToLongTimeString());

            Assert.Equal(32, key.Length);
            Assert.Matches("^[0-9a-f]{32}$", key);
            Assert.NotEqual(info.GenerateKey("10:15:01"), info.GenerateKey("10:15:02"));
        }

        [Fact]
        public void DecodeReversesEncodeAndEncodingIsUrlSafe()
        {
            // Bytes 0xFB 0xFF give '+' and '/' in plain Base64.
            string text = "n\u00e1m\u011b <user@example.com> \u00fb\u00ff?&=";

            string encoded = RegistrationInfo.Encode(text, Encoding.UTF8);

            // Decode puts back '+' and '/' before reading the Base64, so the text returns
            // unchanged.
            Assert.Equal(text, RegistrationInfo.Decode(encoded, Encoding.UTF8));
            Assert.DoesNotContain("+", encoded);
            Assert.DoesNotContain("/", encoded);
            // The server's answer carries the name encoded twice; RegistrationWindow decodes twice.
            Assert.Equal(text, RegistrationInfo.Decode(RegistrationInfo.Decode(RegistrationInfo.Encode(encoded, Encoding.UTF8), Encoding.UTF8), Encoding.UTF8));
            // EncodeHardwareId writes the MD5 with X2, so the result is 32 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{32}$", RegistrationInfo.EncodeHardwareId("CPU0BOARD1", Encoding.UTF8));
        }

        [Fact]
        public void BugReportPayloadIsEncryptedTheWayDecryptReadsIt()
        {
            string payload = "message=Crash \u00e9\r\nstack";

            string encrypted = CryptoHelper.Encrypt(payload);

            Assert.NotEqual(payload, encrypted);
            // CryptoHelper.Encrypt and DiagnosticsHelper.Decrypt live in two classes that must
            // stay matched; a change to either one breaks this round trip.
            Assert.Equal(payload, DiagnosticsHelper.Decrypt(encrypted));
        }
    }
}
