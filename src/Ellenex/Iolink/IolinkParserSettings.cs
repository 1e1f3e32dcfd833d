/*
 * Holds the parser's user settings: the mode (AUTO or MANUAL), a flag for keeping all frames, and
 * the nested frame parser length settings. Every change is announced with an empty property name,
 * which means all properties changed. That includes changes inside the nested settings object made
 * by the constructor, which are relayed upward.
 */
using System;
using System.ComponentModel;

namespace Ellenex.Iolink
{
    public enum ParserMode
    {
        AUTO,
        MANUAL
    }

    public class IolinkParserSettings : INotifyPropertyChanged
    {
        private ParserMode _parserMode = ParserMode.AUTO;
        private bool _keepAllFrames = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public ParserMode Mode
        {
            get { return _parserMode; }
            set
            {
                _parserMode = value;
                // An empty name tells listeners that every property may have changed, not only
                // Mode.
                NotifyPropertyChanged(string.Empty);
            }
        }


        public bool KeepAllFrames
        {
            get { return _keepAllFrames; }
            set
            {
                _keepAllFrames = value;
                NotifyPropertyChanged(string.Empty);
            }
        }

        public IolinkFrameParserSettings FrameParserSettings { get; set; }

        public IolinkParserSettings()
        {
            FrameParserSettings = new IolinkFrameParserSettings();
            // Subscribes to the nested object created here, so edits to its lengths reach
            // listeners of this object too.
            FrameParserSettings.PropertyChanged += propertyChangedHandler;
        }

        private void propertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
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
