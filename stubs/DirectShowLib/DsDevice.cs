// Stand-in for DirectShowLib (DirectShow.NET), which no package registry serves. It holds only
// the members the program calls: DsDevice (Name, Mon, GetDevicesOfCat), FilterCategory and
// IBaseFilter. There are no DirectShow devices here, so GetDevicesOfCat enumerates none.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    /// <summary>
    /// A device of one filter category, named by its friendly name and bound through its moniker.
    /// </summary>
    public class DsDevice
    {
        public DsDevice(IMoniker mon, string name)
        {
            Mon = mon;
            Name = name;
        }

        public IMoniker Mon { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The devices registered under the category; this stand-in has no device enumerator, so
        /// the list is empty.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            return new DsDevice[0];
        }
    }

    public static class FilterCategory
    {
        /// <summary>CLSID_VideoCompressorCategory.</summary>
        public static readonly Guid VideoCompressorCategory = new Guid("33D9A760-90C8-11d0-BD43-00A0C911CE86");
    }

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
    }
}
