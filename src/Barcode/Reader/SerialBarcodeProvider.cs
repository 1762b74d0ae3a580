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

        private static readonly object INSTANCE_LOCK = new object();
        private static SerialBarcodeProvider _instance;

        public static SerialBarcodeProvider Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new SerialBarcodeProvider()); } }
        }

        public ILogger Logger { get; set; }

        // Issue 13: opening the port on new settings.
        public Configuration Settings { get; set; }

        private SerialBarcodeProvider()
        {
        }

        public void Unload()
        {
        }
    }
}
