using System.Windows;

namespace Kiwi.Client.Modern.View
{
    public partial class DownloadProgressWindow : Window
    {
        public DownloadProgressWindow()
        {
            InitializeComponent();
        }
    }
}
