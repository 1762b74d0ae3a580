using System.Windows;

namespace Kiwi.Client.Modern.View
{
    public partial class LocalTimeProblemWindow : Window
    {
        public LocalTimeProblemWindow()
        {
            InitializeComponent();
        }
    }
}
