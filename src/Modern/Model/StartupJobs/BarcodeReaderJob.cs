using Kiwi.Client.Barcode.Reader;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    /// <summary>
    /// startupjob, ktery nastavuje ctecku carovych kodu na seriovem portu.
    /// </summary>
    internal class BarcodeReaderJob : IBasicSettingsSensitiveStartupJob
    {
        public bool Startup()
        {
            return true;
        }

        public void Shutdown()
        {
            SerialBarcodeProvider.Instance.Unload();
        }

        public bool Process(SettingsBasic settings)
        {
            SerialBarcodeProvider.Instance.Logger = LoggerManager.Instance.Logger;
            SerialBarcodeProvider.Instance.Settings = new SerialBarcodeProvider.Configuration()
            {
                PortName = GlobalSettings.Instance.BarcodePortName,
                BaudRate = GlobalSettings.Instance.BarcodeBaudRate,
                SerialPortHwId = GlobalSettings.Instance.BarcodeHwId,
                HangDetection = GlobalSettings.Instance.BarcodeHangDetection,
                NewLine = GlobalSettings.Instance.BarcodeNewLine
            };
            return true;
        }
    }
}
