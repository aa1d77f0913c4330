/*
 * Finds one USB HID device by vendor and product ID, opens read and write streams on it and
 * exchanges 65-byte reports with it. FindTheHid opens the handles and starts threadLeUSB, which
 * reads one report at a time into inputReportBuffer and flags it in statusPacoteLeitura until the
 * consumer resets that field. EnviaDados writes one report and leaves its outcome in
 * statusTransmissao, which Comunicacao polls. Two WMI watchers rerun the search when any USB
 * controller device appears or disappears, raising deviceAddedEvent after a new connection and
 * deviceRemovedEvent when a removal leaves the device unfound. The status fields are the only link
 * between these threads.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Serilog;

using Etiqueta;
using CONTROLADOR;

namespace USB
{
    public class USBLib
    {
        private Form1 pai;
        /// <summary>
        /// Opened for reading and writing on _hidHandle; reports themselves go through
        /// readFileStream and writeFileStream, which have their own handles.
        /// </summary>
        public FileStream _deviceData;
        public FileStream readFileStream;
        public FileStream writeFileStream;
        public SafeFileHandle _hidHandle;
        public SafeFileHandle readHandle;
        public SafeFileHandle writeHandle;
        private readonly DeviceManagement _myDeviceManagement = new DeviceManagement();
        private Hid _myHid = new Hid();
        private ManagementEventWatcher _deviceArrivedWatcher;
        private bool _deviceHandleObtained;
        private ManagementEventWatcher _deviceRemovedWatcher;
        private int _myProductId;
        private int _myVendorId;
        public bool enviandoPacote = false;
        public bool envioTimeout = false;
        /// <summary>
        /// One report: byte 0 is the report ID, and bytes 1 to 64 are the data that Comunicacao
        /// copies into pacoteRecebido.
        /// </summary>
        public byte[] inputReportBuffer = new byte[65];
        public bool leituraTimeout = false;
        /// <summary>
        /// True from the start of lerSync until its read completes or fails; threadLeUSB and
        /// CloseCommunications spin on it.
        /// </summary>
        private volatile bool lerSyncRunning = false;
        private readonly ILogger log;

        public enum StatusPacoteLeitura
        {
            DISPONIVEL_LEITURA,
            AGUARDANDO,
            DISPOSITIVO_DESCONECTADO
        }

        /// <summary>
        /// Handshake with the consumer: the reader sets DISPONIVEL_LEITURA after a read, the
        /// consumer copies the buffer and sets AGUARDANDO, and only then does the reader start its
        /// next read.
        /// </summary>
        public StatusPacoteLeitura statusPacoteLeitura = StatusPacoteLeitura.AGUARDANDO;

        private Thread leituraUSBThread;
        public volatile bool dispositivoConectado = false;
        public byte statusTransmissaoPacote = 0;


        public enum StatusTransmissao
        {
            ENVIANDO_PACOTE = 0,
            PACOTE_ENVIADO = 1,
            PACOTE_RECEBIDO = 2,
            AGUARDANDO_RECEBIMENTO = 3,
            DISPOSITIVO_DESCONECTADO_ESCRITA = 4,
            DISPOSITIVO_DESCONECTADO_LEITURA = 5,
            LEITURA_TIMEOUT = 6,
            ESCRITA_TIMEOUT = 7,
        }

        /// <summary>
        /// Written by EnviaDados, its timeout callback and Comunicacao.enviaPacoteUSB; volatile so
        /// that a thread spinning on it sees each write.
        /// </summary>
        public volatile StatusTransmissao statusTransmissao;

        private CancellationTokenSource readcts;

        private enum ReportReadOrWritten
        {
            Read,
            Written
        }

        private enum ReportTypes
        {
            Input,
            Output,
            Feature
        }

        private enum SendOrGet
        {
            Send,
            Get
        }

        private enum TransferTypes
        {
            Control,
            Interrupt
        }

        public USBLib(Form1 _pai)
        {
            pai = _pai;
        }

        public void conectar()
        {
            FindTheHid();
            AddDeviceArrivedHandler();
            AddDeviceRemovedHandler();
        }

        /// <summary>
        /// Stops the watchers before closing, so no further arrival or removal event starts a
        /// search during teardown. The watchers are created in conectar, so conectar must have run
        /// first.
        /// </summary>
        public void desconectar()
        {
            _deviceArrivedWatcher.Stop();
            _deviceRemovedWatcher.Stop();
            CloseCommunications();
        }

        /// <summary>
        /// Comunicacao.conectarUSB replaces pai.comunicacao.usb with a new USBLib, so this instance
        /// is left closed and its callbacks are no longer invoked.
        /// </summary>
        public void reconectar()
        {
            desconectar();
            pai.comunicacao.usbConectada = false;
            pai.comunicacao.conectarUSB(true);
        }

        public delegate void DeviceAddedEvent();
        public DeviceAddedEvent deviceAddedEvent;

        public delegate void DeviceRemovedEvent();
        public DeviceRemovedEvent deviceRemovedEvent;

        /// <summary>
        /// Returns true when the device was found. Any earlier connection is closed first. Then
        /// each path reported for the HID interface class is opened and its attributes are compared
        /// with the two IDs, stopping at the first match or after all 128 slots. A match is
        /// reopened with separate read and write handles, streams are built on them, their queues
        /// are flushed and the reader thread is started.
        /// </summary>
        private bool FindTheHid()
        {
            var devicePathName = new string[128];
            var devicePath_Usados = "";

            _deviceHandleObtained = false;
            CloseCommunications();

            _myVendorId = 0x04D8;
            _myProductId = 0x3F;

            Guid hidGuid = _myHid.GetHidGuid();

            // Returns a list of the devices that match the criteria in DevInterfaceGuid.

            var foundDevices = _myDeviceManagement.FindDeviceFromGuid(hidGuid, ref devicePathName);

            int index = 0;

            if (foundDevices)
            {
                do
                {
                    // Call the routine to open a handle to the device.
                    _hidHandle = _myHid.OpenHandle(devicePathName[index], false);

                    if (!_hidHandle.IsInvalid)
                    {
                        // The returned handle is valid, 
                        // so find out if this is the device we're looking for.     

                        // Set the Size property of DeviceAttributes to the number of bytes in an HIDD_ATTRIBUTES structure.
                        // Call the HidD_GetAttributes function with the handle returned by CreateFile.
                        // If the function succeeds, the HIDD_ATTRIBUTES structure is filled with information
                        // about the device.

                        _myHid.DeviceAttributes.Size = Marshal.SizeOf(_myHid.DeviceAttributes);
                        var result = _myHid.GetAttributes(_hidHandle, ref _myHid.DeviceAttributes);

                        if (result)
                        {
                            if (_myHid.DeviceAttributes.VendorID == _myVendorId &&
                                _myHid.DeviceAttributes.ProductID == _myProductId)
                            {
                                // Both the Vendor ID and Product ID match.
                                _deviceHandleObtained = true;

                                devicePath_Usados = devicePathName[index];
                            }
                            else
                            {
                                // The Vendor ID doesn't match.
                                _deviceHandleObtained = false;
                                // The device wasn't detected, so close the device handle.
                                _hidHandle.Close();
                            }
                        }
                        else
                        {
                            // There was a problem in retrieving the information.
                            MessageBox.Show("Erro ao verificar os atributos do dispositivo USB.");
                            _deviceHandleObtained = false;
                            // Close the device handle because we aren't using it.
                            _hidHandle.Close();
                        }
                    }

                    // Keep looking until we find the device or there are no devices left to examine.
                    index = index + 1;
                }
                while (!(_deviceHandleObtained || index == devicePathName.Length));
            }

            if (_deviceHandleObtained)
            {
                // The device was detected.

                _myHid.SetNumberOfInputBuffers(_hidHandle, 64);

                // The following code uses the API functions directly to communicate with the device.
                _hidHandle.Close();
                _hidHandle = _myHid.OpenHandle(devicePath_Usados, true);
                // A separate read handle keeps the pending read apart from the handle that writes
                // use; share mode 3 lets all three handles open the same path.
                readHandle = FileIo.CreateFile(
                devicePath_Usados,
                0x80000000, // GENERIC_READ
                3, // FILE_SHARE_READ | FILE_SHARE_WRITE
                IntPtr.Zero,
                3, // OPEN_EXISTING
                0,
                IntPtr.Zero);
                writeHandle = FileIo.CreateFile(
                devicePath_Usados,
                0x40000000, // GENERIC_WRITE
                3,
                IntPtr.Zero,
                3,
                0,
                IntPtr.Zero);

                // Only _hidHandle is checked here; the device counts as connected when that handle
                // opened.
                if (_hidHandle.IsInvalid)
                {
                    dispositivoConectado = false;
                   
                }
                else
                {
                    // Buffer size 65 matches one report.
                    _deviceData = new FileStream(_hidHandle, FileAccess.ReadWrite, 65, false);
                    readFileStream = new FileStream(readHandle, FileAccess.Read, 65, false);
                    writeFileStream = new FileStream(writeHandle, FileAccess.Write, 65, false);

                    _myHid.FlushQueue(_hidHandle);
                    _myHid.FlushQueue(readHandle);
                    _myHid.FlushQueue(writeHandle);

                    dispositivoConectado = true;

                    // The thread runs threadLeUSB until dispositivoConectado goes false.
                    leituraUSBThread = new Thread(() => threadLeUSB());
                    leituraUSBThread.Start();
                }
            }
            else
            {
                dispositivoConectado = false;
            }
            return _deviceHandleObtained;
        }

        /// <summary>
        /// dispositivoConectado is cleared first, so the reader thread's loops stop starting reads.
        /// The read token is cancelled and the read stream closed before spinning on
        /// lerSyncRunning, because a pending read ends, and clears that flag, only when data
        /// arrives or the read fails. Handles are closed after the streams that wrap them.
        /// </summary>
        private void CloseCommunications()
        {
            dispositivoConectado = false;
            
            if (_deviceData != null)
            {
                _deviceData.Dispose();
                _deviceData.Close();
            }
            // readcts is created by threadLeUSB, so it is null until a device has first been
            // found.
            if (readcts != null) readcts.Cancel();
            if (readFileStream != null) 
            {
                readFileStream.Dispose();
                readFileStream.Close();
                while(lerSyncRunning)
                {
                    //aguarda acabar leitura assincrona e thread feche por conta propria gracas as excessoes
                }
            }
            if (writeFileStream != null) 
            {
                writeFileStream.Dispose(); 
                writeFileStream.Close(); 
            }

            if (_hidHandle != null && !_hidHandle.IsInvalid) _hidHandle.Close();
            if (readHandle != null && !readHandle.IsInvalid) readHandle.Close();
            if (writeHandle != null && !writeHandle.IsInvalid) writeHandle.Close();

            _deviceHandleObtained = false;
        }

        /// <summary>
        /// WMI is polled every 3 seconds for new Win32_USBControllerDevice instances, which appear
        /// for any USB device, so the search has to check the IDs itself.
        /// </summary>
        private void AddDeviceArrivedHandler()
        {
            var scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;

            var query = new WqlEventQuery();
            query.EventClassName = "__InstanceCreationEvent";
            query.WithinInterval = new TimeSpan(0, 0, 3);
            query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";

            _deviceArrivedWatcher = new ManagementEventWatcher(scope, query);
            _deviceArrivedWatcher.EventArrived += DeviceAdded;
            _deviceArrivedWatcher.Start();
        }

        private void AddDeviceRemovedHandler()
        {
            var scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;

            var query = new WqlEventQuery();
            query.EventClassName = "__InstanceDeletionEvent";
            query.WithinInterval = new TimeSpan(0, 0, 3);
            query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";

            // Same polling as the arrival watcher, but for deleted instances.
            _deviceRemovedWatcher = new ManagementEventWatcher(scope, query);
            _deviceRemovedWatcher.EventArrived += DeviceRemoved;
            _deviceRemovedWatcher.Start();
        }

        /// <summary>
        /// Skips the search while a device is held, so plugging in another USB device does not
        /// reopen the current link.
        /// </summary>
        private void DeviceAdded(object sender, EventArrivedEventArgs e)
        {
            if (!_deviceHandleObtained)
            {
                FindTheHid();
                if (dispositivoConectado)
                    if (deviceAddedEvent != null) deviceAddedEvent();
            }
        }

        /// <summary>
        /// Searches on every removal, since the removed device may be another one. The search
        /// closes and reopens the link if the device is still there, and the callback fires only
        /// when it is gone.
        /// </summary>
        private void DeviceRemoved(object sender, EventArgs e)
        {
            FindTheHid();
            if (!dispositivoConectado)
                if (deviceRemovedEvent != null) deviceRemovedEvent();
        }


        /// <summary>
        /// As async void, this returns to threadLeUSB at the first await with lerSyncRunning
        /// already true, so that thread can spin on the flag. Any exception, including cancellation
        /// through cts or a closed stream, marks the device disconnected for the consumer.
        /// </summary>
        public async void lerSync(CancellationTokenSource cts)
        {
            lerSyncRunning = true;
            try
            {
                // Reads one 65-byte report into the shared inputReportBuffer, which the next read
                // overwrites once the consumer has copied it.
                await readFileStream.ReadAsync(inputReportBuffer, 0, inputReportBuffer.Length, cts.Token);
            }
            catch(System.Exception)
            {
                statusPacoteLeitura = StatusPacoteLeitura.DISPOSITIVO_DESCONECTADO;
                lerSyncRunning = false;
            }

            lerSyncRunning = false;
        }

        private void OnReadTimeout()
        {
            leituraTimeout = true;
        }

        /// <summary>
        /// As async void, the caller cannot await this and instead polls statusTransmissao, which
        /// stays ENVIANDO_PACOTE until the write finishes. Byte 0 of the 65-byte report is report
        /// ID 0 and buffer is copied after it, so buffer may hold at most 64 bytes.
        /// </summary>
        public async void EnviaDados(byte[] buffer)
        {
            statusTransmissao = StatusTransmissao.ENVIANDO_PACOTE;

            if (!_deviceHandleObtained)
            {
                statusTransmissao = StatusTransmissao.DISPOSITIVO_DESCONECTADO_ESCRITA;
                return;
            }

            if (!_hidHandle.IsInvalid)
            {
                byte[] outputReportBuffer = new byte[65];
                outputReportBuffer[0] = 0;
                buffer.CopyTo(outputReportBuffer, 1);
                

                var cts = new CancellationTokenSource();
                // If the write has not finished within 1000 ms, OnWriteTimeout sets
                // ESCRITA_TIMEOUT; the check after the write keeps that status rather than
                // replacing it with PACOTE_ENVIADO.
                cts.CancelAfter(1000);
                cts.Token.Register(OnWriteTimeout);

                try
                {
                    // If EnviaDados is called from a thread with a synchronization context that
                    // then spins on statusTransmissao, as enviaPacoteUSB does, resuming on that
                    // context could never happen. ConfigureAwait(false) lets the rest run on a
                    // pool thread.
                    await writeFileStream.WriteAsync(outputReportBuffer, 0, outputReportBuffer.Length, cts.Token).ConfigureAwait(false);
                    cts.Dispose();
                    
                    if (statusTransmissao == StatusTransmissao.ESCRITA_TIMEOUT)
                        return;
                }
                catch (System.Exception)
                {
                    // Any exception from the write is reported as a disconnection on the write
                    // side.
                    statusTransmissao = StatusTransmissao.DISPOSITIVO_DESCONECTADO_ESCRITA;
                    return;
                }
            }
            else
            {
                statusTransmissao = StatusTransmissao.DISPOSITIVO_DESCONECTADO_ESCRITA;
                return;
            }
            statusTransmissao = StatusTransmissao.PACOTE_ENVIADO;
        }

        private void OnWriteTimeout()
        {
            statusTransmissao = StatusTransmissao.ESCRITA_TIMEOUT;

        }

        /// <summary>
        /// Read loop: issues one read at a time and spins until it completes, then marks a report
        /// available unless the read failed, and waits until the consumer has copied it.
        /// </summary>
        public void threadLeUSB()
        {
            // One token lasts for the thread's lifetime; CloseCommunications cancels it to end the
            // pending read.
            readcts = new CancellationTokenSource();

            while(dispositivoConectado)
            {
                lerSync(readcts);

                // Spins until the read finishes. If the device goes away meanwhile, the consumer
                // sees DISPOSITIVO_DESCONECTADO and the thread ends.
                while (lerSyncRunning)
                {
                    if(dispositivoConectado == false)
                    {
                        lerSyncRunning = false;
                        statusPacoteLeitura = StatusPacoteLeitura.DISPOSITIVO_DESCONECTADO;
                        return;
                    }
                }

                // A failed read keeps DISPOSITIVO_DESCONECTADO, so the buffer is not offered and,
                // while still connected, the loop starts another read.
                if (statusPacoteLeitura != StatusPacoteLeitura.DISPOSITIVO_DESCONECTADO)
                {
                    statusPacoteLeitura = StatusPacoteLeitura.DISPONIVEL_LEITURA;
                }

                // Waits, checking every millisecond, until enviaPacoteUSB has copied the report
                // and set AGUARDANDO, so a new read never overwrites an unread report.
                while (statusPacoteLeitura == StatusPacoteLeitura.DISPONIVEL_LEITURA)
                {
                    if (dispositivoConectado == false)
                    {
                        statusPacoteLeitura = StatusPacoteLeitura.DISPOSITIVO_DESCONECTADO;
                        return;
                    }
                    Thread.Sleep(1);
                }
            }
        }
    }
}
