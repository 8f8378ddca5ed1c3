/*
 * Holds the settings for a screen recording: output folder, file name, suffix, codec name, frame
 * size, frame rate and the AVI compression options. The constructor fills in defaults, picks a
 * video compressor by name from the installed DirectShow compressors and remembers that choice as
 * DefaultCodecName. FindInstalledCodec then looks up the Video for Windows compressor whose
 * description equals CodecName and copies its FOURCC codes into CompressOptions, so CodecName must
 * be set before it is called. ToSettingsString and ParseSettings turn the settings into a
 * bracketed, colon-separated string and back. ParseSettings then applies the default codec and
 * frame rate where needed and creates the output folder.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using DirectShowLib;


namespace UsabilityStudio
{
    public class CodecSettings
    {
        /// <summary>
        /// Native compressor information record that the ICInfo and ICGetInfo calls fill in place;
        /// it is a class so that [In, Out] passes it by reference, and the field order and fixed
        /// string lengths of 16, 128 and 128 characters must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class ICINFO
        {
            public int dwSize;
            public int fccType;
            public int fccHandler;
            public int dwFlags;
            public int dwVersion;
            public int dwVersionICM;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string szName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szDriver;
        }

        /// <summary>
        /// Open modes for ICOpen; FindInstalledCodec only opens compressors with ICMODE_QUERY.
        /// </summary>
        public enum ICMode
        {
            ICMODE_COMPRESS = 1,
            ICMODE_DECOMPRESS = 2,
            ICMODE_FASTDECOMPRESS = 3,
            ICMODE_QUERY = 4,
            ICMODE_FASTCOMPRESS = 5,
            ICMODE_DRAW = 8
        }

        /// <summary>
        /// Returns IntPtr.Zero when no compressor could be opened, which FindInstalledCodec checks
        /// before using the handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("MSVFW32.dll")]
        public static extern IntPtr ICOpen(Int32 fccType, Int32 fccHandler, ICMode wMode);

        [System.Runtime.InteropServices.DllImport("MSVFW32.dll")]
        public static extern Int32 ICClose(IntPtr hic);

        [System.Runtime.InteropServices.DllImport("MSVFW32.dll", CharSet = CharSet.Ansi)]
        public static extern Int32 ICGetInfo(IntPtr hic, [In, Out] ICINFO lpicinfo, Int32 cb);

        /// <summary>
        /// FindInstalledCodec passes a running index as fccHandler and stops at the first index for
        /// which this returns false.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("MSVFW32.dll", CharSet = CharSet.Ansi)]
        public static extern bool ICInfo(Int32 fccType, Int32 fccHandler, [In, Out] ICINFO lpicinfo);

        public struct CodecInfo
        {
            public Int32 fccType;
            public Int32 fccHandler;
            public Int32 dwVersion;
            public string name;
            public string description;
            public string driver;
        }

        /// <summary>
        /// Seeded with two codec names by the constructor; ContainsCodec searches this list.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<string> m_VideoCompressorName = new System.Collections.ObjectModel.ObservableCollection<string>();
        public ObservableCollection<string> Codecs
        {
            get
            {
                return m_VideoCompressorName;
            }
            set
            {
                m_VideoCompressorName = value;
            }
        }


        /// <summary>
        /// Compares with leading and trailing whitespace removed on both sides and is
        /// case-sensitive, so " Helix YV12 YUV Codec " matches the seeded entry; a null codecName
        /// throws at Trim.
        /// </summary>
        public bool ContainsCodec(string codecName)
        {
            codecName = codecName.Trim();
            foreach (string value in Codecs)
            {
                if (value.Trim() == codecName)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The constructor fills this with stream type "vids", handler "XVID" and quality 9500, and
        /// FindInstalledCodec replaces the two FOURCC fields.
        /// </summary>
        public AviFile.AVICOMPRESSOPTIONS CompressOptions
        {
            get
            {
                return m_VideoCompressOption;
            }
            set
            {
                m_VideoCompressOption = value;
            }
        }
        private AviFile.AVICOMPRESSOPTIONS m_VideoCompressOption = new AviFile.AVICOMPRESSOPTIONS();

        /// <summary>
        /// CodeBase is a file URI, so the path is taken from it and unescaped before the directory
        /// is split off; an escaped space such as "%20" comes back as a space.
        /// </summary>
        public string ExecutableDirectory
        {
            get
            {
                string objPath = Assembly.GetEntryAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(objPath);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        public string DefaultCodecName
        {
            get
            {
                return m_DefaultCodecName;
            }
            set { m_DefaultCodecName = value; }
        }
        private string m_DefaultCodecName;

        public  int DefaultFrameRate
        {
            get
            {
                return m_DefaultFrameRate;
            }
            set { m_DefaultFrameRate = value; }
        }
        private int m_DefaultFrameRate;

        public string OutputFolder
        {
            get
            {
                return m_OutputFolder;
            }
            set { m_OutputFolder = value; }
        }
        private string m_OutputFolder;

        public string FileName
        {
            get
            {
                return m_FileName;
            }
            set { m_FileName = value; }
        }
        private string m_FileName;

        public int Width
        {
            get
            {
                return m_capture_width;
            }
            set { m_capture_width = value; }
        }
        private int m_capture_width;

        public int Height
        {
            get
            {
                return m_capture_height;
            }
            set { m_capture_height = value; }
        }
        private int m_capture_height;

        public string Suffix
        {
            get
            {
                return m_Suffix;
            }
            set { m_Suffix = value; }
        }
        private string m_Suffix;

        public string CodecName
        {
            get
            {
                return m_VideoCompName;
            }
            set { m_VideoCompName = value; }
        }
        private string m_VideoCompName;

        public int FrameRate
        {
            get
            {
                return m_FrameRate;
            }
            set { m_FrameRate = value; }
        }
        private int m_FrameRate;

        /// <summary>
        /// Packs the low byte of each character little-endian with ch0 in the lowest byte; for
        /// 'v','i','d','s' (0x76, 0x69, 0x64, 0x73) the result is 0x73646976.
        /// </summary>
        public static Int32 MakeFourCC(char ch0, char ch1, char ch2, char ch3)
        {
            return ((byte)(ch0) | ((byte)(ch1) << 8) | ((byte)(ch2) << 16) | ((byte)(ch3) << 24));
        }
        public CodecSettings()
        {
            m_VideoCompressorName.Add("Helix YV12 YUV Codec");
            m_VideoCompressorName.Add("TechSmith Screen Capture Codec");
            // The folder ends with a backslash, the same form ParseSettings keeps.
            OutputFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Usability Studio\\";
            Suffix = "";
            FileName = "";
            Width = 320;
            Height = 240;
            CodecName = "";
            FrameRate = 18;


            //ビデオ圧縮機の検索を行い、CodecNameに代入
            DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoCompressorCategory);
            // The first device in enumeration order that starts with "DivX ", equals "Xvid MPEG-4
            // Codec" or starts with "Helix " wins; if none match, CodecName and DefaultCodecName
            // stay empty.
            for(int i=0;i<devices.Length;i++)
            {
                DsDevice device = devices[i];
                string name = device.Name;
                if (name.StartsWith("DivX ", StringComparison.Ordinal))
                {
                    CodecName = name;
                    break;
                }
                else if ("Xvid MPEG-4 Codec" == name)
                {
                    CodecName = name;
                    break;
                }
                else if (name.StartsWith("Helix ", StringComparison.Ordinal))
                {
                    CodecName = name;
                    break;
                }
            }
            // ParseSettings falls back to these two defaults when the parsed codec is empty or the
            // frame rate is out of range.
            DefaultCodecName = this.CodecName;
            DefaultFrameRate = 18;
            // The handler is set to XVID whatever device was chosen above; FindInstalledCodec
            // overwrites it with the FOURCC of the compressor whose description matches CodecName.
            this.m_VideoCompressOption.fccType = (UInt32)AviFile.mmioStringToFOURCC("vids", 0);
            this.m_VideoCompressOption.fccHandler = (UInt32)AviFile.mmioStringToFOURCC("XVID", 0);
            this.m_VideoCompressOption.dwKeyFrameEvery = 0;
            this.m_VideoCompressOption.dwQuality = 9500;
            this.m_VideoCompressOption.dwFlags = 0;
            this.m_VideoCompressOption.dwBytesPerSecond = 0;
            this.m_VideoCompressOption.lpFormat = new IntPtr(0);
            this.m_VideoCompressOption.lpParms = new IntPtr(0);
            this.m_VideoCompressOption.cbFormat = 0;
            this.m_VideoCompressOption.cbParms = 0;
            this.m_VideoCompressOption.dwInterleaveEvery = 0;
        }

        /// <summary>
        /// Reuses one ICINFO for every index, and because the loop never breaks, the last matching
        /// compressor wins; with no match the compression options keep their previous FOURCCs.
        /// </summary>
        public void FindInstalledCodec()
        {
            ICINFO codecInfo = new ICINFO();
            Int32 fccType = MakeFourCC('v', 'i', 'd', 's');
            Int32 index = 0;
            while (ICInfo(fccType, index, codecInfo))
            {
                IntPtr videoHic = ICOpen(codecInfo.fccType, codecInfo.fccHandler, ICMode.ICMODE_QUERY);
                // A compressor that cannot be opened is skipped, and the index still advances.
                if (videoHic != IntPtr.Zero)
                {
                    // Overwrites codecInfo with the full description, which the comparison below
                    // needs.
                    ICGetInfo(videoHic, codecInfo, Marshal.SizeOf(codecInfo));
                    if (codecInfo.szDescription == CodecName)
                    {
                        m_VideoCompressOption.fccType = (uint)codecInfo.fccType;
                        m_VideoCompressOption.fccHandler = (uint)codecInfo.fccHandler;
                    }
                    // Every handle opened in query mode is closed, whether or not its description
                    // matched.
                    ICClose(videoHic);
                }
                index++;

            }

        }
        //ディレクトリに用いる文字の置き換え
        private string EscapeField(string targetvalue)
        {
            // Colons are replaced first so that a value such as "D:\Cap\" becomes "D{&dp;}\Cap\"
            // and ParseSettings can split on ':' without breaking the field; a null value throws
            // here.
            targetvalue = targetvalue.Replace(":", "{&dp;}");
            targetvalue = targetvalue.Replace("\r", "{&r;}");
            targetvalue = targetvalue.Replace("\n", "{&n;}");
            targetvalue = targetvalue.Replace("\"", "{&dquot;}");
            // An empty field becomes a single space, and UnescapeField turns a lone space
            // back into empty.
            if ("" == targetvalue)return " ";
            else return targetvalue;
        }

        //ディレクトリに用いた文字の再度置き換え
        private string UnescapeField(string targetvalue)
        {
            // Reverses EscapeField, so a field written by ToSettingsString reads back as the same
            // text.
            targetvalue = targetvalue.Replace("{&dp;}",":");
            targetvalue = targetvalue.Replace("{&r;}","\r");
            targetvalue =targetvalue.Replace("{&n;}","\n");
            targetvalue =targetvalue.Replace("{&dquot;}","\"");
            if (" " == targetvalue) return "";
            else return targetvalue;
        }
        /// <summary>
        /// With folder "D:\Cap\", empty file name, suffix and codec, and the default 320×240 at 18
        /// fps, the result is "[D{&amp;dp;}\Cap\: : : :320:240:18]".
        /// </summary>
        public string ToSettingsString()
        {
            string value = "";
            value = "[" + EscapeField(this.OutputFolder) + ":" + EscapeField(FileName) + ":" + EscapeField(Suffix) + ":" + EscapeField(CodecName) + ":" + Width.ToString() + ":" + Height.ToString() + ":" + FrameRate.ToString() + "]";
            return value;
        }

        /// <summary>
        /// Fields are read only when the text starts with '[' and ends with ']', and by position,
        /// so missing trailing fields leave the current values unchanged; an empty string throws at
        /// the index check and a non-numeric size or rate throws in Int32.Parse.
        /// </summary>
        public void ParseSettings(string targetItem)
        {
            string[] values;
            
            if ('[' == targetItem[0] && ']' == targetItem[targetItem.Length - 1])
            {
                targetItem = targetItem.Substring(1, targetItem.Length - 2);
                values = targetItem.Split(':');
                // An empty folder field keeps the folder as it was.
                if (1 < values.Length && "" != UnescapeField(values[0]))
                {
                    // Guarantees the trailing backslash, so "D:\Cap" is stored as "D:\Cap\".
                    this.OutputFolder = UnescapeField(values[0]);
                    if ("\\" != (OutputFolder.Substring(this.OutputFolder.Length - 1))) this.OutputFolder += "\\";
                }
                if (1 < values.Length) this.FileName = UnescapeField(values[1]);
                if (2 < values.Length) this.Suffix = UnescapeField(values[2]);
                if (3 < values.Length) this.CodecName = UnescapeField(values[3]);
                if (4 < values.Length) this.Width = Int32.Parse(values[4]);
                if (5 < values.Length) this.Height = Int32.Parse(values[5]);
                if (6 < values.Length) this.FrameRate = Int32.Parse(values[6]);
                
            }
            // These fallbacks also run when the text had no brackets; a frame rate outside 6 to
            // 30, such as 60, becomes DefaultFrameRate.
            if (string.Empty == CodecName) CodecName = DefaultCodecName;
            if (!(6 <= this.FrameRate && 30 >= this.FrameRate)) this.FrameRate = DefaultFrameRate;

            // A folder that cannot be created is reported in a message box with its path rather
            // than thrown, so the caller continues with a folder that does not exist.
            if (!System.IO.Directory.Exists(OutputFolder))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(OutputFolder);
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show(e.Message + "\n" + OutputFolder, "Error",
                                                  MessageBoxButtons.OK,
                                                  MessageBoxIcon.Error);
                }
            }

        }
    }
}
