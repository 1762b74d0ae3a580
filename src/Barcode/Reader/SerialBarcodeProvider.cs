using System;
using System.IO.Ports;
using System.Threading;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;

namespace Kiwi.Client.Barcode.Reader
{
    /// <summary>
    /// Reads barcodes from a reader on a serial port.
    /// </summary>
    public class SerialBarcodeProvider
    {
        /// <summary>
        /// The serial port of the reader and how it talks.
        /// </summary>
        public class Configuration
        {
            public string PortName { get; set; }
            public int BaudRate { get; set; }
            public string SerialPortHwId { get; set; }
            public bool HangDetection { get; set; }
            public string NewLine { get; set; }
        }

        private const int READ_TIMEOUT_MS = 1000;

        private static readonly object INSTANCE_LOCK = new object();
        private static SerialBarcodeProvider _instance;

        public static SerialBarcodeProvider Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new SerialBarcodeProvider()); } }
        }

        public ILogger Logger { get; set; }

        private readonly object _portLock = new object();
        private Configuration _settings;
        private SerialPort _port;

        /// <summary>
        /// New settings close the open port and open the port they name, if any.
        /// </summary>
        public Configuration Settings
        {
            get { return _settings; }
            set
            {
                lock (_portLock)
                {
                    _settings = value;
                    ClosePort();
                    OpenPort();
                }
            }
        }

        private SerialBarcodeProvider()
        {
        }

        public void Unload()
        {
            lock (_portLock)
            {
                ClosePort();
            }
        }

        private void OpenPort()
        {
            if (string.IsNullOrEmpty(_settings?.PortName))
            {
                return;
            }

            SerialPort port = null;
            try
            {
                port = new SerialPort(_settings.PortName, _settings.BaudRate) { NewLine = _settings.NewLine, ReadTimeout = READ_TIMEOUT_MS };
                port.Open();
            }
            catch (Exception e)
            {
                port?.Dispose();
                Logger?.LogClientMsg(this, LogCriteria.Type.Error, e, $"Seriovy port '{_settings.PortName}' ctecky carovych kodu nelze otevrit.");
                return;
            }

            _port = port;
            Logger?.LogClientMsg(this, LogCriteria.Type.Info, $"Ctecka carovych kodu na portu '{_settings.PortName}' otevrena.");
            new Thread(() => ReadCodes(port)) { IsBackground = true, Name = "SerialBarcodeProvider" }.Start();
        }

        private void ReadCodes(SerialPort port)
        {
            while (port.IsOpen)
            {
                try
                {
                    var code = port.ReadLine();
                    if (code.Length > 0)
                    {
                        Logger?.LogClientMsg(this, LogCriteria.Type.Info, $"Nacten carovy kod '{code}'.");
                    }
                }
                catch (TimeoutException)
                {
                    // zadny kod, cteme dal
                }
                catch (Exception e)
                {
                    if (port.IsOpen)
                    {
                        Logger?.LogClientMsg(this, LogCriteria.Type.Error, e, $"Cteni z portu '{port.PortName}' selhalo.");
                    }
                    return;
                }
            }
        }

        private void ClosePort()
        {
            if (_port == null)
            {
                return;
            }

            try
            {
                _port.Close();
                Logger?.LogClientMsg(this, LogCriteria.Type.Info, $"Ctecka carovych kodu na portu '{_port.PortName}' zavrena.");
            }
            catch (Exception e)
            {
                Logger?.LogClientMsg(this, LogCriteria.Type.Error, e, $"Port '{_port.PortName}' nelze zavrit.");
            }

            _port = null;
        }
    }
}
