using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kiwi.Client.Common;

namespace Kiwi.Client.Modules.Interfaces.Controller
{
    /// <summary>
    /// Shows this client's software id, so that a screen can be told apart ("identify" command).
    /// </summary>
    public class IdentifierWindow : Window
    {
        public IdentifierWindow()
        {
            Title = "Identifikace";
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.WidthAndHeight;
            Topmost = true;
            Content = new TextBlock
            {
                Text = GlobalSettings.Instance.SoftwareId,
                FontSize = 72,
                Margin = new Thickness(40),
                Foreground = Brushes.Black
            };
        }
    }
}
