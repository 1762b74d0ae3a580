using System.Windows;

namespace Kiwi.Client.Modules.Interfaces.Media.Interfaces
{
    /// <summary>
    /// What a media module shows, and its start.
    /// </summary>
    public interface IMediaContent
    {
        UIElement Display { get; }
        void Start(object parameter, bool flag);
    }
}
