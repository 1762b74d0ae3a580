/*
 * Loads the keyboard IO module at most once, on the first complete-settings notification, and
 * unloads it on Shutdown. One lock guards the module field so that loading and unloading cannot
 * overlap. Process always reports success, even when the module cannot be obtained.
 */
using System;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modules.Interfaces.Base;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.IO.Interfaces;
using Kiwi.Client.Modules.Interfaces.IO.Settings;
using Kiwi.Client.Modern.Model.Interfaces;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class KeyboardJob : ICompleteSettingsSensitiveStartupJob
    {
        private IClientIOModule _keyboardModule;
        private readonly ILogger _logger;
        private readonly object _keyboardModuleLock = new object();

        public KeyboardJob()
        {
            _logger = LoggerManager.Instance.Logger;
        }

        public bool Startup()
        {
            return true;
        }

        public void Shutdown()
        {
            // Holding the lock here waits for any load that is in progress, so a module that is
            // being initialised is still unloaded.
            lock (_keyboardModuleLock)
            {
                _keyboardModule?.Unload();
            }
        }

        public bool Process(SettingsComplete settings)
        {
            LoadKeyboard();
            return true;
        }

        private void LoadKeyboard()
        {
            lock (_keyboardModuleLock)
            {
                // Once a module is held, later settings changes do not reload it. If GetModule
                // returned null, the field stays null and the next Process call tries again.
                if (_keyboardModule != null)
                {
                    return;
                }

                var keyboardSettings = new IOSettings("KeyboardClientModule", "KiwiClient_KeyboardClientModule", null);
                var moduleSettings = new IOModuleSettings(keyboardSettings, _logger);
                _keyboardModule = ModuleSupplier.Instance.GetModule<IClientIOModule>(keyboardSettings);
                if (_keyboardModule == null)
                {
                    LoggerManager.Instance.Logger?.LogClientMsg(this, LogCriteria.Type.DEBUG, "Nepodarilo se nacist modul klavesnice.");
                }
                _keyboardModule?.Init(moduleSettings);
            }
        }
    }
}
