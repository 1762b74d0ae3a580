// Stand-in for built-in module assemblies that are not part of this repository and that the
// program only names by type (ModuleManager takes typeof(...).Assembly of each); the program never
// asks for these modules by type string, so they are plain classes.
namespace Kiwi.Client.Module
{
    public class BasicController
    {
    }

    public class DiscCleanup
    {
    }

    public class Download
    {
    }

    public class KiwiPlayerMini
    {
    }

    public class KiwiPlayer
    {
    }

    public class KiwiKiosk
    {
    }

    public class WebSocket
    {
    }

    public class RabbitMQSource_temp
    {
    }

    public class NamedPipeCommunicator
    {
    }

    public class SystemIdleChecker
    {
    }

    public class VolumeTask
    {
    }
}
