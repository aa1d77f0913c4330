// Stand-in for the HID helper that wraps hid.dll on Windows, over the stand-in instruments of
// Instrumento.
using System;
using Microsoft.Win32.SafeHandles;

namespace USB
{
    internal sealed class Hid
    {
        internal struct HIDD_ATTRIBUTES
        {
            internal int Size;
            internal ushort VendorID;
            internal ushort ProductID;
        }

        internal HIDD_ATTRIBUTES DeviceAttributes;

        /// <summary>
        /// The HID interface class GUID.
        /// </summary>
        internal Guid GetHidGuid()
        {
            return new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        }

        internal SafeFileHandle OpenHandle(string path, bool readAndWrite)
        {
            return FileIo.CreateFile(path, readAndWrite ? 0xC0000000 : 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        }

        internal bool GetAttributes(SafeFileHandle handle, ref HIDD_ATTRIBUTES attributes)
        {
            Canal canal = Instrumento.Procura(handle);
            if (canal == null) return false;
            attributes.VendorID = Convert.ToUInt16(canal.atributos["VendorID"], 16);
            attributes.ProductID = Convert.ToUInt16(canal.atributos["ProductID"], 16);
            return true;
        }

        /// <summary>
        /// How many unread input reports the handle keeps; older ones are dropped.
        /// </summary>
        internal void SetNumberOfInputBuffers(SafeFileHandle handle, int number)
        {
            Instrumento.Procura(handle).numBuffers = number;
        }

        /// <summary>
        /// Drops the input reports that the handle holds unread.
        /// </summary>
        internal void FlushQueue(SafeFileHandle handle)
        {
            Instrumento.Esvazia(Instrumento.Procura(handle));
        }
    }
}
