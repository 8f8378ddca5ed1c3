namespace UsabilityStudio.Classes
{
    using System;
    using System.Windows.Controls;

    /// <summary>
    /// Callback of the combining of recorded files: called with each sample written.
    /// </summary>
    public interface IUSCombineCB
    {
        int BufferCB(string FileName, double SampleTime, IntPtr buffer, int bufferLen, ProgressBar prog);
    }

    /// <summary>
    /// Raised when one file of the combining is done.
    /// </summary>
    public class FileCompletedArgs : EventArgs
    {
    }

    /// <summary>
    /// Raised when the whole combining is done.
    /// </summary>
    public class CompletedArgs : EventArgs
    {
    }
}
