/*
 * Exposes a static hardware key check that returns true on every call without inspecting anything.
 */
using System.IO.Pipes;
using Kiwi.Client.Common.Types.Modern;
using Kiwi.Client.Configuration;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modules.Controllers.Modern;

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
