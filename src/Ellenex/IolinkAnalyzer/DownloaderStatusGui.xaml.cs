/*
 * Window that reports a download: it wraps the given downloader in a view model and lets its
 * button close the window.
 */
using System.CodeDom;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// Interaction logic for DownloaderStatusGui.xaml
    /// </summary>
    public partial class DownloaderStatusGui : Window
    {
        public DownloaderStatusViewModel ViewModel;

        public DownloaderStatusGui(Downloader downloader)
        {
            ViewModel = new DownloaderStatusViewModel(downloader);
            InitializeComponent();
            // Bindings inside the layout root resolve against the view model from here on.
            LayoutRoot.DataContext = ViewModel;
        }

        private void closingHandler()
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
