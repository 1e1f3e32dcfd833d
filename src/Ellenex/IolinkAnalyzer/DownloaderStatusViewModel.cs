/*
 * Turns the downloader's progress, status and completion events into bindable properties. Each
 * handler assigns one property, and that property's setter raises PropertyChanged with its own
 * name so a bound view refreshes. Setters raise the event even when the value is unchanged.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ellenex.IolinkAnalyzer
{
    public class DownloaderStatusViewModel : INotifyPropertyChanged
    {
        #region View
        /// <summary>
        /// Per-mille share of packages already sent. After each package the downloader reports
        /// package index times 1000 over package count, so with 4 packages it goes 0, 250, 500, 750
        /// and never reaches 1000.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                NotifyPropertyChanged();
            }
        }
        int _progress = 0;

        /// <summary>
        /// Holds only the latest status line; each update replaces the previous text.
        /// </summary>
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                NotifyPropertyChanged();
            }
        }
        string _statusText;

        public bool IsComplete
        {
            get { return _isComplete; }
            set
            {
                _isComplete = value;
                NotifyPropertyChanged();
            }
        }
        bool _isComplete = false;
        #endregion

        Downloader _downloader;
        Downloader.DownloadProgressUpdateDelegate progressUpdateDelegate;
        Downloader.DownloadStatusUpdateDelegate statusUpdateDelegate;
        Downloader.CompleteDelegate completeDelegate;

        public DownloaderStatusViewModel(Downloader downloader)
        {
            _downloader = downloader;

            progressUpdateDelegate = progressUpdateHandler;
            statusUpdateDelegate = statusUpdateHandler;
            completeDelegate = completeHandler;
            _downloader.DownloadProgressUpdate += progressUpdateDelegate;
            _downloader.DownloadStatusUpdate += statusUpdateDelegate;
            _downloader.Complete += completeDelegate;
        }

        private void progressUpdateHandler(int progress)
        {
            Progress = progress;
        }

        private void statusUpdateHandler(string status)
        {
            StatusText = status;
        }

        /// <summary>
        /// Completion is flagged for both outcomes, so the success value does not reach the view.
        /// </summary>
        private void completeHandler(bool success)
        {
            IsComplete = true;
        }

        #region GUI related
        /// <summary>
        /// The compiler fills in the calling property's name, so each setter raises the event for
        /// itself.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
