// Stand-in for the instrument (the electrical safety tester) and the USB bus it hangs on, which are
// not on this machine. The bus is a folder, named by the environment variable ETIQUETA_USB ("usb" in
// the working directory by default); each *.hid file in it is one attached instrument, with the lines
// VendorID, ProductID (hex), Modelo (the model code), Firmware (three digits) and NumSerie.
// Each handle that FileIo.CreateFile opens on it is a named FIFO that Mono's FileStream accepts: the
// instrument reads the output reports written to a handle with write access and answers every handle
// with read access that is open on the same instrument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace USB
{
    internal class Canal
    {
        public string caminho;
        public Dictionary<string, string> atributos;
        public SafeFileHandle handle;
        /// <summary>
        /// The instrument's side of a handle with read access, or -1.
        /// </summary>
        public int fd = -1;
        public int numBuffers = 32;
    }

    internal static class Instrumento
    {
        [DllImport("libc")] private static extern int mkfifo(string caminho, uint modo);
        [DllImport("libc")] private static extern int open(string caminho, int flags);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr tamanho);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr tamanho);
        [DllImport("libc")] private static extern int ioctl(int fd, int pedido, out int bytes);
        [DllImport("libc")] private static extern int fcntl(int fd, int comando, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        private const int O_RDONLY = 0, O_RDWR = 2, O_NONBLOCK = 0x800, F_SETFL = 4, FIONREAD = 0x541B, EINTR = 4;
        private const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;

        private static readonly List<Canal> canais = new List<Canal>();
        private static readonly Dictionary<string, MemoryStream> etiquetas = new Dictionary<string, MemoryStream>();

        public static string[] Dispositivos()
        {
            Limpa();
            string pasta = Environment.GetEnvironmentVariable("ETIQUETA_USB") ?? "usb";
            return Directory.Exists(pasta) ? Directory.GetFiles(Path.GetFullPath(pasta), "*.hid") : new string[0];
        }

        /// <summary>
        /// The lines of a .hid file, or null when it is not there (unplugged).
        /// </summary>
        private static Dictionary<string, string> Atributos(string caminho)
        {
            try
            {
                var atributos = new Dictionary<string, string>();
                foreach (string linha in File.ReadAllLines(caminho))
                {
                    string[] partes = linha.Split(new[] { '=' }, 2);
                    if (partes.Length == 2) atributos[partes[0].Trim()] = partes[1].Trim();
                }
                return atributos;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Canal Procura(SafeFileHandle handle)
        {
            lock (canais) return canais.Find(c => c.handle == handle);
        }

        /// <summary>
        /// Opens a handle on an instrument: with no access, the .hid file itself; otherwise a FIFO
        /// whose other side the instrument keeps.
        /// </summary>
        public static SafeFileHandle Abrir(string caminho, uint acesso)
        {
            var canal = new Canal { caminho = caminho, atributos = caminho == null ? null : Atributos(caminho) };
            if (canal.atributos == null) return new SafeFileHandle(new IntPtr(-1), true);

            FileStream fs;
            if (acesso == 0)
            {
                fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            else
            {
                string fifo = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                mkfifo(fifo, 0x180);
                bool leitura = (acesso & GENERIC_READ) != 0;
                // Opened first and without blocking, so that the program's open below does not block.
                int fd = open(fifo, (leitura ? O_RDWR : O_RDONLY) | O_NONBLOCK);
                fs = new FileStream(fifo, FileMode.Open, leitura ? ((acesso & GENERIC_WRITE) != 0 ? FileAccess.ReadWrite : FileAccess.Read) : FileAccess.Write, FileShare.ReadWrite, 65);
                File.Delete(fifo);
                if (leitura)
                {
                    canal.fd = fd;
                }
                else
                {
                    fcntl(fd, F_SETFL, 0);
                    List<Canal> leitores;
                    lock (canais) leitores = canais.FindAll(c => c.caminho == caminho && c.fd >= 0);
                    var thread = new Thread(() => Recebe(caminho, fd, leitores));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            // Mono's own handle does not close the file; this one does, and fs is kept from closing it.
            GC.SuppressFinalize(fs);
            canal.handle = new SafeFileHandle(fs.SafeFileHandle.DangerousGetHandle(), true);
            lock (canais) canais.Add(canal);
            return canal.handle;
        }

        private static void Limpa()
        {
            lock (canais) foreach (Canal canal in canais.FindAll(c => c.handle.IsClosed)) Fecha(canal);
        }

        /// <summary>
        /// Closes the instrument's side of a handle; a read still pending on the program's side ends.
        /// </summary>
        private static void Fecha(Canal canal)
        {
            if (canal.fd >= 0) close(canal.fd);
            canal.fd = -1;
            canais.Remove(canal);
        }

        public static void Esvazia(Canal canal)
        {
            var descarte = new byte[65];
            if (canal.fd >= 0)
                while ((long)read(canal.fd, descarte, (IntPtr)65) > 0) { }
        }

        /// <summary>
        /// Reads the output reports of one handle until the program closes it. USBLib closes its read
        /// handles with it, but Mono holds a read handle open while a read is pending on it, so that
        /// read ends only when the instrument closes its side of the handles that it was opened with.
        /// </summary>
        private static void Recebe(string caminho, int fd, List<Canal> leitores)
        {
            var relatorio = new byte[65];
            while (true)
            {
                long n = (long)read(fd, relatorio, (IntPtr)65);
                if (n < 0 && Marshal.GetLastWin32Error() == EINTR) continue;
                if (n <= 0) break;
                lock (canais)
                {
                    byte[] resposta = Responde(caminho, relatorio);
                    if (resposta != null) Entrega(caminho, resposta);
                }
            }
            close(fd);
            lock (canais) foreach (Canal canal in leitores) Fecha(canal);
        }

        /// <summary>
        /// The input report that answers an output report (byte 0 the report ID, then the packet),
        /// or null for no reply.
        /// </summary>
        private static byte[] Responde(string caminho, byte[] relatorio)
        {
            var atributos = Atributos(caminho);
            if (atributos == null) return null;
            var resposta = new byte[65];
            resposta[1] = (byte)atributos["Modelo"][0];
            if (relatorio[1] == 'd')
            {
                Array.Copy(relatorio, 1, resposta, 1, 3);
            }
            else if (relatorio[2] == 'v')
            {
                resposta[2] = (byte)'v';
                for (int i = 0; i < 3; i++) resposta[3 + i] = (byte)atributos["Firmware"][i];
                ushort numSerie = ushort.Parse(atributos["NumSerie"]);
                resposta[6] = (byte)numSerie;
                resposta[7] = (byte)(numSerie >> 8);
            }
            else if (relatorio[2] == 'o')
            {
                resposta[2] = (byte)'a';
            }
            else if (relatorio[2] == 'b')
            {
                resposta[2] = (byte)'a';
                byte sequencial = relatorio[3];
                if (sequencial == 0 || !etiquetas.ContainsKey(caminho)) etiquetas[caminho] = new MemoryStream();
                MemoryStream texto = etiquetas[caminho];
                if (sequencial < 255)
                {
                    texto.Position = sequencial * 61;
                    texto.Write(relatorio, 4, 61);
                }
                else
                {
                    byte[] bytes = texto.ToArray();
                    int tamanho = bytes.Length;
                    while (tamanho > 0 && bytes[tamanho - 1] == 0) tamanho--;
                    Array.Resize(ref bytes, tamanho);
                    File.WriteAllBytes(Path.ChangeExtension(caminho, ".etiqueta"), bytes);
                }
            }
            else
            {
                return null;
            }
            return resposta;
        }

        /// <summary>
        /// Queues an input report on every open read handle of the instrument, dropping the oldest
        /// unread report of a handle that already holds its number of input buffers.
        /// </summary>
        private static void Entrega(string caminho, byte[] resposta)
        {
            var descarte = new byte[65];
            foreach (Canal canal in canais.FindAll(c => c.caminho == caminho && c.fd >= 0 && !c.handle.IsClosed))
            {
                int naoLidos;
                while (ioctl(canal.fd, FIONREAD, out naoLidos) == 0 && naoLidos >= 65 * canal.numBuffers)
                    read(canal.fd, descarte, (IntPtr)65);
                write(canal.fd, resposta, (IntPtr)65);
            }
        }
    }
}
