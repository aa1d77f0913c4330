// Stand-in for the HID helper that wraps setupapi.dll on Windows: the devices it finds are the
// stand-in instruments in the folder that Instrumento names.
using System;

namespace USB
{
    internal sealed class DeviceManagement
    {
        internal bool FindDeviceFromGuid(Guid guid, ref string[] paths)
        {
            string[] dispositivos = Instrumento.Dispositivos();
            Array.Copy(dispositivos, paths, Math.Min(dispositivos.Length, paths.Length));
            return dispositivos.Length > 0;
        }
    }
}
