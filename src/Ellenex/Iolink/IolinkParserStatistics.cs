/*
 * Counts frames, ISDUs and events as a caller reports them, and raises a change notification for
 * each counter it updates. FramesString combines the displayed and received frame counts for
 * display. Reset clears everything except FramesReceivedTotal, while ResetAll also clears that
 * total.
 */
using System;
using System.ComponentModel;

namespace Ellenex.Iolink
{
    public class IolinkParserStatistics : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int FramesReceived { get; private set; }
        public int IsdusReceived { get; private set; }
        public int EventsReceived { get; private set; }

        public int FramesDisplayed { get; private set; }
        public int FramesReceivedTotal { get; private set; }

        public IolinkParserStatistics()
        {
            ResetAll();
        }

        /// <summary>
        /// Also raises FramesString, because that text is derived from FramesReceived.
        /// </summary>
        public void AddFrames(int i)
        {
            FramesReceived += i;
            NotifyPropertyChanged("FramesReceived");
            NotifyPropertyChanged("FramesString");
        }


        public void AddFramesDisplayed(int i)
        {
            FramesDisplayed += i;
            NotifyPropertyChanged("FramesDisplayed");
            NotifyPropertyChanged("FramesString");
        }


        public void AddIsdus(int i)
        {
            IsdusReceived += i;
            NotifyPropertyChanged("IsdusReceived");
        }


        public void AddEvents(int i)
        {
            EventsReceived += i;
            NotifyPropertyChanged("EventsReceived");
        }


        public void AddFramesReceivedTotal(int i)
        {
            FramesReceivedTotal += i;
            NotifyPropertyChanged("FramesReceivedTotal");
        }


        public string FramesString
        {
            get
            {
                // The format is displayed first and received in parentheses. For example, 5
                // displayed out of 12 received gives "5 (12)".
                return string.Format("{0} ({1})", FramesDisplayed, FramesReceived);
            }
        }

        /// <summary>
        /// Leaves FramesReceivedTotal as it is, so a running total survives the reset. ResetAll
        /// clears it as well.
        /// </summary>
        public void Reset()
        {
            FramesReceived = 0;            
            IsdusReceived = 0;
            EventsReceived = 0;

            FramesDisplayed = 0;

            NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Clears only the displayed count and notifies all properties, which refreshes
        /// FramesString too.
        /// </summary>
        public void ResetFramesDisplayed()
        {
            FramesDisplayed = 0;
            NotifyPropertyChanged(string.Empty);
        }

        public void ResetAll()
        {
            FramesReceived = 0;
            FramesReceivedTotal = 0;
            IsdusReceived = 0;
            EventsReceived = 0;

            FramesDisplayed = 0;

            NotifyPropertyChanged(string.Empty);
        }


        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
