using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ellenex.HidTerminal
{
    /// <summary>
    /// Class for keeping track of statitics
    /// </summary>
    public class HidTerminalStatistic
        : INotifyPropertyChanged
	{
        /// <summary>
        /// These counters are changed from both the poll thread and the reading thread. The
        /// rx-buffer changes happen under the stream's queue lock.
        /// </summary>
        int _bytesSent = 0;

        /// <summary>
        /// The amount of bytes sent
        /// </summary>
        public int BytesSent {
            get
            {
                return this._bytesSent;
            }

            private set
            {
                this._bytesSent = value;
                // The event is raised on the thread that changed the value, so BytesRxBuffer
                // notifications come from the poll thread.
                NotifyPropertyChanged("BytesSent");
            }
        }



        int _byteRxBuffer = 0;
        /// <summary>
        /// Amount of bytes in the receive buffer
        /// </summary>
        public int BytesRxBuffer
        {
            get
            {
                return this._byteRxBuffer;
            }

            private set
            {
                this._byteRxBuffer = value;
                NotifyPropertyChanged("BytesRxBuffer");
            }

        }



        private int _bytesRead = 0;

        /// <summary>
        /// The amount of bytes read (actual use by a user, opposed to the amount sent into `_in`)
        /// </summary>
        public int BytesRead {
            get
            {
                return this._bytesRead;
            }

            private set
            {
                this._bytesRead = value;
                NotifyPropertyChanged("BytesRead");
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public HidTerminalStatistic()
        {
        }

        /// <summary>
        /// Adds to the sent amount of bytes
        /// </summary>
        /// <param name="i">The amount of bytes to add</param>
        public void AddSent(int i)
        {
            // Each Add goes through the setter and raises one notification. Read calls AddRead(1)
            // per byte, so there is one event per byte.
            this.BytesSent += i;
        }

        /// <summary>
        /// Add to the read amount of bytes
        /// </summary>
        /// <param name="i">The amount of bytes to add</param>
        public void AddRead(int i)
        {
            this.BytesRead += i;
        }

        /// <summary>
        /// Add to the amount of bytes received and in the rx buffer
        /// </summary>
        /// <param name="i">The amount of bytes to add</param>
        public void AddBytesRxBuffer(int i)
        {
            this.BytesRxBuffer += i;
        }


        /// <summary>
        /// Removes from  the amount of bytes in the rx buffer
        /// </summary>
        /// <param name="i">The amount of bytes to remove</param>
        public void RemoveBytesRxBuffer(int i)
        {
            // The poll thread adds to this count and Read subtracts from it, so it tracks the
            // bytes waiting in the stream's queue.
            this.BytesRxBuffer -= i;
        }

        /// <summary>
        /// resets all of the statistic to 0
        /// </summary>
        public void Reset()
        {
            // Each assignment raises its own notification, so a reset fires three events.
            this.BytesRxBuffer = 0;
            this.BytesSent = 0;
            this.BytesRead = 0;
        }



        /// <summary>
        /// Event when a property has changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies observes of property changes.
        /// </summary>
        /// <param name="propertyName"></param>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // Callers pass the name explicitly. A setter calling this without an argument would
            // get its own property name from CallerMemberName.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
