// Stand-in for the built-in media module assembly of BasicDisplayer, which is not part of this
// repository and which the program only names by type (ModuleManager takes its assembly); the
// program never asks for it by type string, so it is a plain class.
namespace Kiwi.Client.Modules.Interfaces.Media.BasicDisplayerModule
{
    public class BasicDisplayer
    {
    }
}
