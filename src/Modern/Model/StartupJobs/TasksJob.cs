/*
 * Listens on the event bus for commands sent to the client and runs each one by its name. Restart,
 * shutdown and screen standby each get a task module from ModuleSupplier, initialize it, execute
 * it once and unload it. Update and dynamic content are forwarded as new bus events. Identify
 * opens a window on the UI thread, and info sends a hardware report. Unknown names are ignored.
 * Exceptions thrown while handling a command are logged as fatal and not passed back to the bus.
 */
using System;
using System.Globalization;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.Interfaces;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Base;
using Kiwi.Client.Modules.Interfaces.Base.Types;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Settings;
using Kiwi.Client.Modules.Interfaces.Communicators.Types;
using Kiwi.Client.Modules.Interfaces.Controller;

namespace Kiwi.Client.Modern.Model.StartupJobs
{
    internal class TasksJob : IStartupJob
    {
        private IDisposable _incomingCommandEventDisp;

        public bool Startup()
        {
            // The returned handle is kept so that Shutdown can end the subscription.
            _incomingCommandEventDisp = EventBus.Instance.SubscribeToEvent<IncomingClientCommandEvent>(SubscribingModules.All, ProcessIncomingCommand);

            return true;
        }

        public void Shutdown()
        {
            _incomingCommandEventDisp?.Dispose();
        }

        private void ProcessIncomingCommand(IncomingClientCommandEvent incomingClientCommandEvent)
        {
            try
            {
                // A null event or a null command is ignored.
                if (incomingClientCommandEvent?.Command == null)
                {
                    return;
                }

                // Names are matched case-sensitively. A name not listed falls through without any
                // action.
                switch (incomingClientCommandEvent.Command.Name)
                {
                    case "restart":
                        ProcessIncomingCommand_Restart(incomingClientCommandEvent.Command);
                        break;
                    case "shutdown":
                        ProcessIncomingCommand_Shutdown(incomingClientCommandEvent.Command);
                        break;
                    case "lcd":
                        ProcessIncomingCommand_Lcd(incomingClientCommandEvent.Command);
                        break;
                    case "update":
                        ProcessIncomingCommand_Update(incomingClientCommandEvent.Command);
                        break;
                    case "identify":
                        ProcessIncomingCommand_Identify(incomingClientCommandEvent.Command);
                        break;
                    case "dynamicContent":
                        ProcessIncomingCommand_DynamicContent(incomingClientCommandEvent.Command);
                        break;
                    case "info":
                        ProcessIncomingCommand_Info(incomingClientCommandEvent.Command);
                        break;
                }
            }
            catch (Exception e)
            {
                LoggerManager.Instance.Logger?.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Fatal, e);
            }
        }

        private void ProcessIncomingCommand_Restart(ClientCommand command)
        {
            var taskSettingsRestart = new TaskSettings("Task.Restart", "ClientCommandRestartTask");
            var taskModuleSettingsRestart = new TaskModuleSettings(taskSettingsRestart, LoggerManager.Instance.Logger);

            IClientTaskModule taskModuleRestart = ModuleSupplier.Instance.GetModule<IClientTaskModule>(taskSettingsRestart);
            // If Init does not return OK, the command is dropped without calling Execute or
            // Unload.
            if (taskModuleRestart.Init(taskModuleSettingsRestart) != InitResult.OK)
            {
                return;
            }

            taskModuleRestart.Execute(null);
            taskModuleRestart.Unload();
        }

        private void ProcessIncomingCommand_Shutdown(ClientCommand command)
        {
            var taskSettingsShutdown = new TaskSettings("Task.Shutdown", "ClientCommandShutdownTask");
            var taskModuleSettingsShutdown = new TaskModuleSettings(taskSettingsShutdown, LoggerManager.Instance.Logger);

            IClientTaskModule taskModuleShutdown = ModuleSupplier.Instance.GetModule<IClientTaskModule>(taskSettingsShutdown);
            if (taskModuleShutdown.Init(taskModuleSettingsShutdown) != InitResult.OK)
            {
                return;
            }

            // arg0, when present, is a wake-up time in "yyyy-MM-dd HH:mm" format. It is turned
            // into a delay from the current local time.
            string arg0 = null;
            if (command.Params != null && command.Params.ContainsKey("arg0"))
            {
                arg0 = command.Params["arg0"];
            }

            TimeSpan wakeupDelay = TimeSpan.Zero;
            if (!string.IsNullOrEmpty(arg0))
            {
                try
                {
                    // A time 90 minutes ahead gives a delay of about 1:30:00. A time already past
                    // gives a negative delay, which is passed on unchanged. Without arg0 the delay
                    // stays zero.
                    wakeupDelay = DateTime.ParseExact(arg0, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) - DateTime.Now;
                }
                catch (Exception e)
                {
                    // If the time cannot be parsed, the module is unloaded and the whole command
                    // is abandoned.
                    LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Fatal, e, "Nepodarilo se rozparsovat datum vzbuzeni z commandu Shutdown. Prikaz neprovadim.");
                    taskModuleShutdown.Unload();
                    return;
                }
            }

            string arg1 = null;
            if (command.Params != null && command.Params.ContainsKey("arg1"))
            {
                arg1 = command.Params["arg1"];
            }

            // Any non-empty value other than S5 becomes S3, so "S4" becomes "S3". A null or empty
            // arg1 reaches Execute unchanged.
            if (!string.IsNullOrEmpty(arg1) && arg1 != "S5")
            {
                arg1 = "S3";
            }

            // Execute receives the delay and arg1, then the module is unloaded immediately after
            // the call returns.
            taskModuleShutdown.Execute(wakeupDelay, arg1);
            taskModuleShutdown.Unload();
        }

        private void ProcessIncomingCommand_Lcd(ClientCommand command)
        {
            var taskSettingsLcdStandby = new TaskSettings("Task.ScreenStandby", "ClientCommandScreenStandby");
            var taskModuleSettingsLcdStandby = new TaskModuleSettings(taskSettingsLcdStandby, LoggerManager.Instance.Logger);

            IClientTaskModule taskModuleScreenStandby = ModuleSupplier.Instance.GetModule<IClientTaskModule>(taskSettingsLcdStandby);
            if (taskModuleScreenStandby.Init(taskModuleSettingsLcdStandby) != InitResult.OK)
            {
                return;
            }
            
            string arg0 = null;
            if (command.Params != null && command.Params.ContainsKey("arg0"))
            {
                arg0 = command.Params["arg0"];
            }

            // arg0 is parsed the same way as for shutdown. A failure unloads the module and
            // abandons the command, and a missing arg0 means a zero delay.
            TimeSpan wakeupDelay = TimeSpan.Zero;
            if (!string.IsNullOrEmpty(arg0))
            {
                try
                {
                    wakeupDelay = DateTime.ParseExact(arg0, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) - DateTime.Now;
                }
                catch (Exception e)
                {
                    LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Fatal, e, "Nepodarilo se rozparsovat datum vzbuzeni z commandu Shutdown. Prikaz neprovadim.");
                    taskModuleScreenStandby.Unload();
                    return;
                }
            }

            taskModuleScreenStandby.Execute(wakeupDelay);
            taskModuleScreenStandby.Unload();
        }

        private void ProcessIncomingCommand_Update(ClientCommand command)
        {
            // Update is not handled here. It is forwarded as an UpdatePlatformRequestEvent for
            // another subscriber.
            EventBus.Instance.SendEvent("client", "client", "1", new UpdatePlatformRequestEvent());
        }

        private void ProcessIncomingCommand_Identify(ClientCommand command)
        {
            // Invoke runs synchronously on the UI dispatcher, and ShowDialog blocks until the
            // window closes. The thread that delivered the command therefore waits until then. If
            // there is no current Application or no dispatcher, nothing happens.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                try
                {
                    EventBus.Instance.SendEvent(string.Empty, string.Empty, string.Empty, new ShowKeyboardEvent(false));
                    IdentifierWindow identifierWindow = new IdentifierWindow();
                    identifierWindow.ShowDialog();
                }
                catch (Exception e)
                {
                    // This catch runs on the UI thread inside Invoke, so errors from the window
                    // are logged here instead of in ProcessIncomingCommand.
                    LoggerManager.Instance.Logger.LogClientMsg(this, Configuration.Types.Log.LogCriteria.Type.Fatal, e);
                }
            });
        }

        private void ProcessIncomingCommand_DynamicContent(ClientCommand command)
        {
            // playLength is read as seconds using the invariant culture, so "12.5" gives 12.5
            // seconds. A parse failure throws and ends in the fatal log of ProcessIncomingCommand.
            var playLengthSeconds = TimeSpan.FromSeconds(Double.Parse(command.Params["playLength"], CultureInfo.InvariantCulture));
            var playLength = new Configuration.Types.PlayLength(Configuration.Types.PlayLength.ContentEndedType.AfterPeriod, playLengthSeconds);
            // mediumUri and mimeType are read from Params and forwarded with the computed play
            // length as a DynamicContentClickEvent.
            EventBus.Instance.SendEvent("client", "client", "1", new DynamicContentClickEvent(command.Params["mediumUri"], playLength, command.Params["mimeType"], "", 1, "monitor", "primary"));
        }

        private void ProcessIncomingCommand_Info(ClientCommand command)
        {
            // A new HwReporter is created for each info command. The returned task is not kept, so
            // this handler neither waits for the report nor can cancel it.
            var hwInfo = new Client.HwReporter();
            hwInfo.SendHwReportAsync();
        }
    }
}
