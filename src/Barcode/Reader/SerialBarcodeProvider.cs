using System;
using System.IO.Ports;
using System.Management;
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
        private const int REOPEN_DELAY_MS = 5000;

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
                _settings = null;
                ClosePort();
            }
        }

        private bool OpenPort()
        {
            var portName = FindPortByHwId() ?? _settings?.PortName;
            if (string.IsNullOrEmpty(portName))
            {
                return false;
            }

            SerialPort port = null;
            try
            {
                port = new SerialPort(portName, _settings.BaudRate) { NewLine = _settings.NewLine, ReadTimeout = READ_TIMEOUT_MS };
                port.Open();
            }
            catch (Exception e)
            {
                port?.Dispose();
                Logger?.LogClientMsg(this, LogCriteria.Type.Error, e, $"Seriovy port '{portName}' ctecky carovych kodu nelze otevrit.");
                return false;
            }

            _port = port;
            Logger?.LogClientMsg(this, LogCriteria.Type.Info, $"Ctecka carovych kodu na portu '{portName}' otevrena.");
            new Thread(() => ReadCodes(port)) { IsBackground = true, Name = "SerialBarcodeProvider" }.Start();
            return true;
        }

        /// <summary>
        /// The serial port whose PnP id contains SerialPortHwId (through WMI), or null.
        /// </summary>
        private string FindPortByHwId()
        {
            var hwId = _settings?.SerialPortHwId;
            if (string.IsNullOrEmpty(hwId))
            {
                return null;
            }

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID, PNPDeviceID FROM Win32_SerialPort"))
                {
                    foreach (var serialPort in searcher.Get())
                    {
                        if (((string)serialPort["PNPDeviceID"])?.IndexOf(hwId, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return (string)serialPort["DeviceID"];
                        }
                    }
                }
                Logger?.LogClientMsg(this, LogCriteria.Type.Warning, $"Seriovy port s hardware id '{hwId}' nenalezen, pouziji port '{_settings.PortName}'.");
            }
            catch (Exception e)
            {
                Logger?.LogClientMsg(this, LogCriteria.Type.Warning, e, $"Seriovy port s hardware id '{hwId}' nelze vyhledat, pouziji port '{_settings.PortName}'.");
            }
            return null;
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
                    Configuration settings;
                    lock (_portLock)
                    {
                        // a port closed by new settings or Unload ends quietly
                        if (_port != port)
                        {
                            return;
                        }
                        Logger?.LogClientMsg(this, LogCriteria.Type.Error, e, $"Cteni z portu '{port.PortName}' selhalo.");
                        if (!_settings.HangDetection)
                        {
                            return;
                        }
                        settings = _settings;
                        ClosePort();
                    }
                    ReopenPort(settings);
                    return;
                }
            }
        }

        /// <summary>
        /// Hang detection: opens the port again every few seconds until it opens or new settings or Unload replace it.
        /// </summary>
        private void ReopenPort(Configuration settings)
        {
            while (true)
            {
                Thread.Sleep(REOPEN_DELAY_MS);
                lock (_portLock)
                {
                    if (_settings != settings || _port != null || OpenPort())
                    {
                        return;
                    }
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
