using System.IO.Pipes;
using Kiwi.Client.Client.Commands.Modern;
using Kiwi.Client.Common.Shared.Extensions;
using Kiwi.Client.Common.Types.Modern;
using Kiwi.Client.Configuration;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modules.Controllers.Modern;
using Kiwi.Client.Modules.Security;
using Kiwi.Client.Modules.Security.KiwiPluginSecurity;

namespace Kiwi.Client.Client
{
	public class ClientSecurity
	{
        public static bool HWKeyCheck()
		{
            return true;
        }
    }
}
