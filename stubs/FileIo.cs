// Stand-in for the kernel32.dll calls that the HID helpers make on Windows: CreateFile opens a
// handle on a stand-in instrument of Instrumento.
using System;
using Microsoft.Win32.SafeHandles;

namespace USB
{
    internal sealed class FileIo
    {
        /// <summary>
        /// An invalid handle when no instrument is at path.
        /// </summary>
        internal static SafeFileHandle CreateFile(string path, uint access, int share, IntPtr security, int creation, int flags, IntPtr template)
        {
            return Instrumento.Abrir(path, access);
        }
    }
}
