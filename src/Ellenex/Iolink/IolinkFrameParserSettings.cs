/*
 * Holds four integer length settings, with defaults of 2, 0, 1 and 1, and raises PropertyChanged
 * whenever any of them is set, so a consumer bound to this object can react to edits. Each setter
 * stores the value and then notifies without comparing it to the old one, so setting an equal
 * value still raises the event. No range checks are made, so zero or negative values are stored as
 * given.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ellenex.Iolink
{
    public class IolinkFrameParserSettings : INotifyPropertyChanged
    {

        private int _pdInLenOperate = 2;
        private int _pdOutLenOperate = 0;
        private int _odLenOperate = 1;
        private int _odLenPreOperate = 1;


        public int PDInLenOperate
        {
            get { return this._pdInLenOperate; }
            set
            {
                _pdInLenOperate = value;
                NotifyPropertyChanged(string.Empty);
            }
        }

        public int PDOutLenOperate
        {
            get { return this._pdOutLenOperate; }
            set
            {
                _pdOutLenOperate = value;
                NotifyPropertyChanged(string.Empty);
            }
        }

        public int ODLenOperate
        {
            get { return this._odLenOperate; }
            set
            {
                _odLenOperate = value;
                NotifyPropertyChanged(string.Empty);
            }
        }

        public int ODLenPreOperate
        {
            get { return this._odLenPreOperate; }
            set
            {
                this._odLenPreOperate = value;
                NotifyPropertyChanged(string.Empty);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The CallerMemberName default would fill in the caller's name, but every setter here
        /// passes string.Empty explicitly, so listeners receive that same argument whichever
        /// property changed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            
        }
    }
}
