/*
 * Reads frames from a recorded AVI file, writes a compressed AVI frame by frame, and adds a wave
 * file's sound to a video, all through avifil32 calls. Reading runs OpenStream, then GetFrame for
 * each index, then CloseStream. Writing runs Create, then AddFrame for each frame, then Close.
 * Both paths keep their handles in the same instance fields, so Close has to come before the
 * instance opens another file. Init and Close pair AVIFileInit with AVIFileExit for the instance.
 * Merge does its own init and exit and keeps its handles local. Frames travel as 24-bit DIBs
 * stored bottom row first, so GetFrame and AddFrame each flip the rows.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UsabilityStudio
{
    /// <summary>
    /// The program's wrapper of Video for Windows (avifil32, Windows only): reads the frames of a
    /// recorded AVI, writes a compressed AVI frame by frame and adds a wave file's sound to a video.
    /// One instance works on one file at a time.
    /// </summary>
    public class AviFile
    {
        /// <summary>
        /// Sequential layout keeps the field order of the native structure. Create passes it by
        /// reference to AVIMakeCompressedStream, and Merge copies it into unmanaged memory for
        /// AVISaveV.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AVICOMPRESSOPTIONS
        {
            public UInt32 fccType;
            /// <summary>
            /// A FOURCC naming the codec; Merge sets it to the source stream's own handler so the
            /// stream is copied as it is.
            /// </summary>
            public UInt32 fccHandler;
            public UInt32 dwKeyFrameEvery;
            public UInt32 dwQuality;
            public UInt32 dwBytesPerSecond;
            public UInt32 dwFlags;
            public IntPtr lpFormat;
            public UInt32 cbFormat;
            public IntPtr lpParms;
            public UInt32 cbParms;
            public UInt32 dwInterleaveEvery;
        }

        /// <summary>
        /// A video stream opened for reading; FrameCount is 0 when the file could not be opened.
        /// </summary>
        public class AviStream
        {
            /// <summary>
            /// Set from AVIStreamLength only once a frame reader exists; it stays 0 when any step
            /// of OpenStream fails.
            /// </summary>
            public int FrameCount { get; internal set; }
            /// <summary>
            /// Whole frames per second, truncated: a rate of 30000 over a scale of 1001 gives 29.
            /// </summary>
            public int FrameRate { get; internal set; }
            /// <summary>
            /// The video stream from AVIFileGetStream; CloseStream releases it and sets it back to
            /// zero.
            /// </summary>
            internal IntPtr Handle;
            /// <summary>
            /// The reader GetFrame decodes through; CloseStream closes it before the stream is
            /// released.
            /// </summary>
            internal IntPtr FrameReader;
        }

        /// <summary>
        /// The frame rectangle inside AVISTREAMINFO; OpenStream takes the width as right minus left
        /// and the height as bottom minus top.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left, top, right, bottom;
        }

        /// <summary>
        /// The Unicode charset marshals szName as 64 UTF-16 characters, matching the W entry
        /// points. The field sizes must match the native structure, because its marshalled size is
        /// passed to AVIStreamInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AVISTREAMINFO
        {
            public Int32 fccType, fccHandler, dwFlags, dwCaps;
            public Int16 wPriority, wLanguage;
            public Int32 dwScale, dwRate, dwStart, dwLength, dwInitialFrames, dwSuggestedBufferSize, dwQuality, dwSampleSize;
            public RECT rcFrame;
            public Int32 dwEditCount, dwFormatChangeCount;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szName;
        }

        /// <summary>
        /// 3 + 6 Int32 fields and 2 Int16 fields make 40 bytes, which Header stores in biSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public Int32 biSize, biWidth, biHeight;
            public Int16 biPlanes, biBitCount;
            public Int32 biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }

        /// <summary>
        /// Open-mode flags for AVIFileOpen; AddFrame marks every written frame with AVIIF_KEYFRAME.
        /// </summary>
        private const int OF_READ = 0, OF_WRITE = 1, OF_CREATE = 0x1000, AVIIF_KEYFRAME = 0x10;
        /// <summary>
        /// Computed once when the type initializes, through mmioStringToFOURCC and therefore
        /// CodecSettings.MakeFourCC.
        /// </summary>
        private static readonly int streamtypeVIDEO = mmioStringToFOURCC("vids", 0);
        private static readonly int streamtypeAUDIO = mmioStringToFOURCC("auds", 0);

        /// <summary>
        /// Each AVIFileInit is paired with an AVIFileExit: Init with Close, and Merge with its own
        /// finally block.
        /// </summary>
        [DllImport("avifil32.dll")] private static extern void AVIFileInit();
        [DllImport("avifil32.dll")] private static extern void AVIFileExit();
        [DllImport("avifil32.dll", EntryPoint = "AVIFileOpenW", CharSet = CharSet.Unicode)] private static extern int AVIFileOpen(out IntPtr ppfile, string szFile, int uMode, IntPtr pclsidHandler);
        [DllImport("avifil32.dll")] private static extern int AVIFileGetStream(IntPtr pfile, out IntPtr ppavi, int fccType, int lParam);
        [DllImport("avifil32.dll", EntryPoint = "AVIFileCreateStreamW")] private static extern int AVIFileCreateStream(IntPtr pfile, out IntPtr ppavi, ref AVISTREAMINFO psi);
        [DllImport("avifil32.dll")] private static extern int AVIFileRelease(IntPtr pfile);
        [DllImport("avifil32.dll", EntryPoint = "AVIStreamInfoW")] private static extern int AVIStreamInfo(IntPtr pavi, ref AVISTREAMINFO psi, int lSize);
        [DllImport("avifil32.dll")] private static extern int AVIStreamLength(IntPtr pavi);
        [DllImport("avifil32.dll")] private static extern IntPtr AVIStreamGetFrameOpen(IntPtr pavi, ref BITMAPINFOHEADER lpbiWanted);
        [DllImport("avifil32.dll")] private static extern IntPtr AVIStreamGetFrame(IntPtr pg, int lPos);
        [DllImport("avifil32.dll")] private static extern int AVIStreamGetFrameClose(IntPtr pg);
        [DllImport("avifil32.dll")] private static extern int AVIStreamRelease(IntPtr pavi);
        [DllImport("avifil32.dll")] private static extern int AVIMakeCompressedStream(out IntPtr ppsCompressed, IntPtr psSource, ref AVICOMPRESSOPTIONS lpOptions, IntPtr pclsidHandler);
        [DllImport("avifil32.dll")] private static extern int AVIStreamSetFormat(IntPtr pavi, int lPos, ref BITMAPINFOHEADER lpFormat, int cbFormat);
        [DllImport("avifil32.dll")] private static extern int AVIStreamWrite(IntPtr pavi, int lStart, int lSamples, IntPtr lpBuffer, int cbBuffer, int dwFlags, IntPtr plSampWritten, IntPtr plBytesWritten);
        /// <summary>
        /// nStreams gives the length of both arrays, the stream handles and the pointers to their
        /// options.
        /// </summary>
        [DllImport("avifil32.dll", EntryPoint = "AVISaveVW", CharSet = CharSet.Unicode)] private static extern int AVISaveV(string szFile, IntPtr pclsidHandler, IntPtr lpfnCallback, int nStreams, IntPtr[] ppavi, IntPtr[] plpOptions);

        /// <summary>
        /// Set by OpenStream or Create and released by Close.
        /// </summary>
        private IntPtr file = IntPtr.Zero;
        /// <summary>
        /// The uncompressed stream Create makes; compressed wraps it.
        /// </summary>
        private IntPtr stream = IntPtr.Zero;
        /// <summary>
        /// The stream AddFrame writes to; Create sets its format before any frame is written.
        /// </summary>
        private IntPtr compressed = IntPtr.Zero;
        /// <summary>
        /// Lets CloseStream recognise the instance's own stream and release the file along with it.
        /// </summary>
        private AviStream openStream = null;
        private bool initialized = false;
        /// <summary>
        /// Set by Create from the first frame; AddFrame clones exactly this rectangle from each
        /// later frame.
        /// </summary>
        private int width, height;

        /// <summary>
        /// Packs the first four characters (padded with spaces) as CodecSettings.MakeFourCC does;
        /// the MMIO_TOUPPER flag (0x10) makes them upper case first.
        /// </summary>
        public static int mmioStringToFOURCC(string sz, int uFlags)
        {
            // Padding and cutting always give four characters: "ab" becomes "ab  " and "vidsx"
            // becomes "vids".
            string code = (sz + "    ").Substring(0, 4);
            if (0 != (uFlags & 0x10)) code = code.ToUpperInvariant();
            return CodecSettings.MakeFourCC(code[0], code[1], code[2], code[3]);
        }

        public AviStream OpenStream(string path)
        {
            // Init runs before any avifil32 call.
            Init();
            openStream = new AviStream();
            // When the file or its video stream fails to open, the empty AviStream goes back with
            // FrameCount 0, and a file handle already got stays for Close.
            if (0 != AVIFileOpen(out file, path, OF_READ, IntPtr.Zero)) return openStream;
            if (0 != AVIFileGetStream(file, out openStream.Handle, streamtypeVIDEO, 0)) return openStream;
            AVISTREAMINFO info = new AVISTREAMINFO();
            AVIStreamInfo(openStream.Handle, ref info, Marshal.SizeOf(info));
            // Asks the reader for uncompressed 24-bit frames of the stream's size, which is the
            // layout GetFrame assumes.
            BITMAPINFOHEADER wanted = Header(info.rcFrame.right - info.rcFrame.left, info.rcFrame.bottom - info.rcFrame.top);
            openStream.FrameReader = AVIStreamGetFrameOpen(openStream.Handle, ref wanted);
            // Math.Max keeps a zero scale from dividing by zero.
            openStream.FrameRate = info.dwRate / Math.Max(1, info.dwScale);
            openStream.FrameCount = IntPtr.Zero == openStream.FrameReader ? 0 : AVIStreamLength(openStream.Handle);
            return openStream;
        }

        /// <summary>
        /// A copy of the frame at the index, top row first.
        /// </summary>
        public Bitmap GetFrame(int index, AviStream aviStream)
        {
            IntPtr dib = AVIStreamGetFrame(aviStream.FrameReader, index);
            // The pointer is a packed DIB, the header followed by the pixels at biSize bytes in.
            // Each row is padded to four bytes, so a width of 641 gives 641*3 = 1923, rounded up
            // to a stride of 1924.
            BITMAPINFOHEADER header = (BITMAPINFOHEADER)Marshal.PtrToStructure(dib, typeof(BITMAPINFOHEADER));
            // The packed DIB holds its rows bottom up, each padded to four bytes.
            using (Bitmap view = new Bitmap(header.biWidth, header.biHeight, (header.biWidth * 3 + 3) & ~3, PixelFormat.Format24bppRgb, new IntPtr(dib.ToInt64() + header.biSize)))
            {
                // Copies the pixels out of the reader's buffer; the view over that buffer is
                // disposed on return.
                Bitmap frame = new Bitmap(view);
                // The rows are flipped so the first row is the top one.
                frame.RotateFlip(RotateFlipType.RotateNoneFlipY);
                return frame;
            }
        }

        public void CloseStream(AviStream aviStream)
        {
            // The reader is closed before its stream is released. Zeroing the handles afterwards
            // makes a second call do nothing.
            if (IntPtr.Zero != aviStream.FrameReader) AVIStreamGetFrameClose(aviStream.FrameReader);
            if (IntPtr.Zero != aviStream.Handle) AVIStreamRelease(aviStream.Handle);
            aviStream.FrameReader = aviStream.Handle = IntPtr.Zero;
            // For the instance's own stream this also releases the file and ends the init. Close
            // clears openStream before it calls back here, so the two calls do not loop.
            if (aviStream == openStream) Close();
        }

        /// <summary>
        /// Creates the file with one video stream at the frame rate, compressed with the options;
        /// the first frame gives the stream its size. Frames are then written with AddFrame.
        /// </summary>
        public void Create(string path, int frameRate, Bitmap firstFrame, AVICOMPRESSOPTIONS options)
        {
            Init();
            width = firstFrame.Width;
            height = firstFrame.Height;
            // The first frame fixes the size of every frame the stream takes.
            BITMAPINFOHEADER format = Header(width, height);
            AVISTREAMINFO info = new AVISTREAMINFO();
            info.fccType = streamtypeVIDEO;
            // A scale of 1 and a rate of frameRate make frameRate frames per second.
            info.dwScale = 1;
            info.dwRate = frameRate;
            // One uncompressed frame; 640x480 gives 1920*480 = 921600 bytes.
            info.dwSuggestedBufferSize = format.biSizeImage;
            info.rcFrame.right = width;
            info.rcFrame.bottom = height;
            // Each step throws on a failing HRESULT. Handles got before the throw stay in the
            // fields, where Close releases them.
            Marshal.ThrowExceptionForHR(AVIFileOpen(out file, path, OF_WRITE | OF_CREATE, IntPtr.Zero));
            Marshal.ThrowExceptionForHR(AVIFileCreateStream(file, out stream, ref info));
            Marshal.ThrowExceptionForHR(AVIMakeCompressedStream(out compressed, stream, ref options, IntPtr.Zero));
            // The format goes on the compressed stream at position 0, before AddFrame writes
            // anything.
            Marshal.ThrowExceptionForHR(AVIStreamSetFormat(compressed, 0, ref format, Marshal.SizeOf(format)));
        }

        /// <summary>
        /// Writes the bitmap as the frame at the position.
        /// </summary>
        public void AddFrame(Bitmap frame, int position)
        {
            // Converts to 24 bits per pixel at Create's size, so the bytes match the format set on
            // the stream.
            using (Bitmap dib = frame.Clone(new Rectangle(0, 0, width, height), PixelFormat.Format24bppRgb))
            {
                // DIB rows run bottom up, the reverse of GetFrame's flip.
                dib.RotateFlip(RotateFlipType.RotateNoneFlipY);
                BitmapData data = dib.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    // Stride times height bytes make one frame at the given index. Locked 24-bit
                    // rows are four-byte aligned, which matches biSizeImage.
                    Marshal.ThrowExceptionForHR(AVIStreamWrite(compressed, position, 1, data.Scan0, data.Stride * height, AVIIF_KEYFRAME, IntPtr.Zero, IntPtr.Zero));
                }
                finally
                {
                    // Unlocks even when the write throws.
                    dib.UnlockBits(data);
                }
            }
        }

        /// <summary>
        /// Releases the streams and the file.
        /// </summary>
        public void Close()
        {
            // Cleared first, so CloseStream releases only the stream and does not come back here.
            AviStream reading = openStream;
            openStream = null;
            if (null != reading) CloseStream(reading);
            // Released in the reverse order of creation: the compressed wrapper, then its source
            // stream, then the file.
            if (IntPtr.Zero != compressed) AVIStreamRelease(compressed);
            if (IntPtr.Zero != stream) AVIStreamRelease(stream);
            if (IntPtr.Zero != file) AVIFileRelease(file);
            compressed = stream = file = IntPtr.Zero;
            // AVIFileExit is called only when Init had run, which keeps the calls paired.
            if (initialized) AVIFileExit();
            initialized = false;
        }

        /// <summary>
        /// Rewrites the video with the sound stream of the wave file (the audioStream-th one, 0
        /// for the first) added, both as they are. False when a file or stream is missing or the
        /// save fails; the video is then left unchanged.
        /// </summary>
        public bool Merge(string videoPath, string wavePath, int audioStream)
        {
            // Returns false before any avifil32 call when either file is missing.
            if (!File.Exists(videoPath) || !File.Exists(wavePath)) return false;
            // A video at rec\s1.avi is saved to rec\s1.merged.avi, next to it.
            string mergedPath = Path.Combine(Path.GetDirectoryName(videoPath), Path.GetFileNameWithoutExtension(videoPath) + ".merged.avi");
            IntPtr videoFile = IntPtr.Zero, waveFile = IntPtr.Zero, video = IntPtr.Zero, sound = IntPtr.Zero;
            // Both entries stay zero until allocated, so the finally block frees only what was
            // allocated.
            IntPtr[] options = new IntPtr[2];
            // Starts as nonzero, so any failed open leads to false.
            int result = -1;
            AVIFileInit();
            try
            {
                // The chain stops at the first failing call. Whatever handles were opened by then
                // are released in the finally block. audioStream selects which audio stream of the
                // wave file is used.
                if (0 == AVIFileOpen(out videoFile, videoPath, OF_READ, IntPtr.Zero)
                    && 0 == AVIFileGetStream(videoFile, out video, streamtypeVIDEO, 0)
                    && 0 == AVIFileOpen(out waveFile, wavePath, OF_READ, IntPtr.Zero)
                    && 0 == AVIFileGetStream(waveFile, out sound, streamtypeAUDIO, audioStream))
                {
                    // Options that name each stream's own type and handler copy it unchanged.
                    IntPtr[] streams = { video, sound };
                    for (int i = 0; i < 2; i++)
                    {
                        AVISTREAMINFO info = new AVISTREAMINFO();
                        AVIStreamInfo(streams[i], ref info, Marshal.SizeOf(info));
                        AVICOMPRESSOPTIONS copy = new AVICOMPRESSOPTIONS() { fccType = (UInt32)info.fccType, fccHandler = (UInt32)info.fccHandler };
                        options[i] = Marshal.AllocHGlobal(Marshal.SizeOf(copy));
                        // false because the memory is freshly allocated and holds no earlier
                        // structure to free.
                        Marshal.StructureToPtr(copy, options[i], false);
                    }
                    result = AVISaveV(mergedPath, IntPtr.Zero, IntPtr.Zero, 2, streams, options);
                }
            }
            finally
            {
                // Options are freed, then streams before their files, then the init is ended.
                foreach (IntPtr option in options) if (IntPtr.Zero != option) Marshal.FreeHGlobal(option);
                if (IntPtr.Zero != sound) AVIStreamRelease(sound);
                if (IntPtr.Zero != video) AVIStreamRelease(video);
                if (IntPtr.Zero != waveFile) AVIFileRelease(waveFile);
                if (IntPtr.Zero != videoFile) AVIFileRelease(videoFile);
                AVIFileExit();
            }
            // On a failed save the original video is not touched.
            if (0 != result) return false;
            // The original is replaced only after a successful save; a failing Delete or Move
            // throws from here.
            File.Delete(videoPath);
            File.Move(mergedPath, videoPath);
            return true;
        }

        private void Init()
        {
            // The flag limits AVIFileInit to one call until Close ends it.
            if (!initialized) AVIFileInit();
            initialized = true;
        }

        /// <summary>
        /// A 24-bit uncompressed frame format of the size.
        /// </summary>
        private static BITMAPINFOHEADER Header(int frameWidth, int frameHeight)
        {
            BITMAPINFOHEADER header = new BITMAPINFOHEADER();
            // 40, the marshalled size.
            header.biSize = Marshal.SizeOf(header);
            header.biWidth = frameWidth;
            header.biHeight = frameHeight;
            // biCompression stays 0, which means uncompressed RGB.
            header.biPlanes = 1;
            header.biBitCount = 24;
            // Rows padded to four bytes: 641x480 gives 1924*480 = 923520 bytes.
            header.biSizeImage = ((frameWidth * 3 + 3) & ~3) * frameHeight;
            return header;
        }
    }
}
