/*
 * Decodes raw IO-Link frames into Frame objects and hands them on to sub-parsers for ISDUs, events
 * and transfers. Each successful frame, ISDU and event gets the next number from its own counter.
 * ParseRawFrame tracks the communication state from the master commands it sees. It also reads the
 * m-sequence capability and process data descriptors out of frames and uses them to change the
 * frame parser's data lengths while parsing continues. The configured settings stay untouched:
 * detection writes only to a working copy, which RestartParsing refills from the configured values
 * along with resetting counters, sub-parsers and state.
 */
using System;
using System.ComponentModel;

namespace Ellenex.Iolink
{
    /// <summary>
    /// Frame processor that takes raw iolink frames as input and decodes frames, ISDUs, events and transfers.
    /// It tracks the operate state and adjusts the frame parser settings to the detected data lengths.
    /// </summary>
    public class IolinkParser : INotifyPropertyChanged
    {

        // internal variables
        private IolinkFrameParser _frameParser = new IolinkFrameParser();
        private IolinkEventParser _eventParser = new IolinkEventParser();
        private IolinkIsduParser _isduParser = new IolinkIsduParser();
        private IolinkTransferParser _transferParser = new IolinkTransferParser();

        /// <summary>
        /// Configured settings from SetSettings. RestartParsing reads them, so they must be set
        /// before it runs. Nothing in this class writes to them.
        /// </summary>
        private IolinkParserSettings _frameParserSettingsConf;
        /// <summary>
        /// Working settings that detection overwrites. It is a separate object, so detected lengths
        /// never leak into the configured settings.
        /// </summary>
        private IolinkParserSettings _frameParserSettingsCurrent = new IolinkParserSettings();

        /// <summary>
        /// Each counter restarts at 0 in RestartParsing and advances only when its parser returns a
        /// non-null result.
        /// </summary>
        private int _uniqueFrameIdCounter = 0;
        private int _uniqueIsduIdCounter = 0;
        private int _uniqueEventIdCounter = 0;


        public event PropertyChangedEventHandler PropertyChanged;
        public OperateState OperateState { get { return _frameParser.OperateState; } }


        /// <summary>
        /// Set once a capability read is seen. The PD descriptor handling waits for it, so OD
        /// lengths are only computed from known capability codes.
        /// </summary>
        private bool _mSequenceCapabilityDetected;
        private PreOperateMSequenceCapabilityCode _preOperateCode;
        private OperateMSequenceCapabilityCode _operateCode;


        /// <summary>
        /// SetSettings must come before RestartParsing, because RestartParsing dereferences the
        /// configured settings and its FrameParserSettings.
        /// </summary>
        public IolinkParser(IolinkParserSettings settings)
        {
            SetSettings(settings);
            _frameParser.PropertyChanged += frameParserPropertyChangedHandler;

            RestartParsing();
        }


        /// <summary>
        /// Relays frame parser changes with an empty property name, which means all properties
        /// changed, so anything bound to OperateState reads it again.
        /// </summary>
        private void frameParserPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(string.Empty);
        }


        /// <summary>
        /// Brings the parser back to its just-constructed state. The frame parser gets the
        /// configured lengths again, and any lengths detected earlier are dropped.
        /// </summary>
        public void RestartParsing()
        {
            _uniqueFrameIdCounter = 0;
            _uniqueIsduIdCounter = 0;
            _uniqueEventIdCounter = 0;

            _frameParser.RestartParsing();
            _isduParser.RestartParsing();
            _eventParser.RestartParsing();
            _transferParser.RestartParsing();

            _mSequenceCapabilityDetected = false;
            _frameParser.SetSettings(_frameParserSettingsConf.FrameParserSettings);

            // if mode is auto, parsing starts in startup state; otherwise operate is assumed
            if (_frameParserSettingsConf.Mode == ParserMode.AUTO)
                _frameParser.OperateState = OperateState.STARTUP;
            else
                _frameParser.OperateState = OperateState.OPERATE;

            // setup _frameParserSettingsCurrent with current values
            _frameParserSettingsCurrent.Mode = _frameParserSettingsConf.Mode;
            // Copied value by value into the working object rather than by reference, so later
            // detection edits leave the configured values as they were.
            _frameParserSettingsCurrent.FrameParserSettings.ODLenOperate = _frameParserSettingsConf.FrameParserSettings.ODLenOperate;
            _frameParserSettingsCurrent.FrameParserSettings.ODLenPreOperate = _frameParserSettingsConf.FrameParserSettings.ODLenPreOperate;
            _frameParserSettingsCurrent.FrameParserSettings.PDInLenOperate = _frameParserSettingsConf.FrameParserSettings.PDInLenOperate;
            _frameParserSettingsCurrent.FrameParserSettings.PDOutLenOperate = _frameParserSettingsConf.FrameParserSettings.PDOutLenOperate;
        }


        public void SetSettings(IolinkParserSettings settings)
        {
            _frameParserSettingsConf = settings;
        }


        public Frame ParseRawFrame(IolinkRawFrame rawFrame)
        {
            // A null result means no frame was decoded. In that case the id counter and state stay
            // as they were.
            Frame frame = _frameParser.ParseRawFrame(rawFrame);

            // frame parsing successful?
            if (frame != null)
            {
                frame.Id = _uniqueFrameIdCounter++;

                // assign operate state to frame
                switch (this.OperateState)
                {
                    // The frame is tagged with the state it arrived in, before its own command is
                    // applied below, so a command frame carries the state that held before the
                    // switch. FALLBACK frames are reported as STARTUP.
                    case OperateState.STARTUP:
                    case OperateState.FALLBACK:
                        frame.OperateState = OperateState.STARTUP;
                        break;
                    case OperateState.PRE_OPERATE:
                        frame.OperateState = OperateState.PRE_OPERATE;
                        break;
                    case OperateState.OPERATE:
                        frame.OperateState = OperateState.OPERATE;
                        break;
                    default:
                        frame.OperateState = OperateState.UNKNOWN;
                        break;
                }

                // set operate state if a command was detected
                if (frame.IsWakeupAttempt)
                    _frameParser.OperateState = OperateState.STARTUP;
                else if (frame.IsPreOperateCmd)
                    _frameParser.OperateState = OperateState.PRE_OPERATE;
                else if (frame.IsOperateCmd)
                    _frameParser.OperateState = OperateState.OPERATE;
                else if (frame.IsFallbackCmd)
                    _frameParser.OperateState = OperateState.FALLBACK;
                
                // detect m-sequence capability
                if (frame.IsFrameCapabilitiesReadCommand)
                {
                    // The first request byte packs both codes: bits 5-4 give the pre-operate code
                    // and bits 3-1 the operate code. For 0x3E, (0x3E & 0x30) >> 4 = 3 and (0x3E &
                    // 0x0E) >> 1 = 7. Operate values 2 and 3 have no named member and fall to the
                    // default cases in calcOdLenOperate.
                    _preOperateCode = (PreOperateMSequenceCapabilityCode)((frame.OnRequestData[0] & 0x30) >> 4);
                    _operateCode = (OperateMSequenceCapabilityCode)((frame.OnRequestData[0] & 0x0E) >> 1);

                    _mSequenceCapabilityDetected = true;
                }

                // detect process data in length
                if (frame.IsProcessDataInDescriptorRead)
                {
                    // PD In is only stored in the working copy here. The frame parser is
                    // reconfigured only when the PD Out descriptor is read, which also uses
                    // whatever PD In value is stored at that moment.
                    if (_mSequenceCapabilityDetected)
                        _frameParserSettingsCurrent.FrameParserSettings.PDInLenOperate = calcPdLenOfOd(frame.OnRequestData[0]);
                }

                // detect process data out length
                if (frame.IsProcessDataOutDescriptorRead)
                {
                    if (_mSequenceCapabilityDetected)
                    {
                        // Reading PD Out is the point where all detected lengths are computed
                        // together and pushed to the frame parser.
                        _frameParserSettingsCurrent.FrameParserSettings.PDOutLenOperate = calcPdLenOfOd(frame.OnRequestData[0]);

                        // setup OD length in accordance with master capability and pd lengths
                        _frameParserSettingsCurrent.FrameParserSettings.ODLenOperate = calcOdLenOperate(_operateCode, _frameParserSettingsCurrent.FrameParserSettings.PDInLenOperate, _frameParserSettingsCurrent.FrameParserSettings.PDOutLenOperate);
                        // The pre-operate OD length depends only on the capability code, not on
                        // the PD lengths.
                        _frameParserSettingsCurrent.FrameParserSettings.ODLenPreOperate = calcOdLenPreOperate(_preOperateCode);

                        // update frame parser settings
                        _frameParser.SetSettings(_frameParserSettingsCurrent.FrameParserSettings);
                    }
                }

                // return detected frame
                return frame;
            }

            // No frame was decoded, so the counter does not advance.
            return null;
        }



        public IolinkTransfer ParseTransferFrame(Frame frame)
        {
            return _transferParser.ParseFrame(frame);
        }


        public IolinkTransfer ParseTransferIsdu(Isdu isdu)
        {
            return _transferParser.ParseIsdu(isdu);
        }


        public IolinkEvent ParseEvent(Frame frame)
        {
            // The Frame is passed straight to the event parser. Only a non-null event takes an id.
            IolinkEvent ev = _eventParser.parseFrame(frame);

            // parsing of event was successful?
            if (ev != null)
            {
                ev.Id = _uniqueEventIdCounter++;
            }

            return ev;
        }


        public Isdu ParseIsdu(Frame frame)
        {
            Isdu isdu = _isduParser.parseFrame(frame);

            // parsing of isdu was successful?
            if (isdu != null)
            {
                // The id is taken before the IDLE check, so dropped idle ISDUs still use up
                // numbers and returned ids can have gaps.
                isdu.Id = _uniqueIsduIdCounter++;

                // return only non-idle isdus
                if (isdu.Type != Isdu.IsduType.IDLE)
                    return isdu;
                else
                    return null;
            }
            else
                return null;
        }




        /// <summary>
        /// Picks the operate OD length in bytes from the capability code and the detected PD
        /// lengths. With both PD lengths 0, codes 0, 1, 6 and 7 give 1, 2, 8 and 32, and any other
        /// value gives 1. With some PD present, codes 4 to 7 give 1, 2, 8 and 32, and every other
        /// code gives 0.
        /// </summary>
        private int calcOdLenOperate(OperateMSequenceCapabilityCode capability, int pdInLength, int pdOutLength)
        {
            int odLenOperateAdjusted = 0;

            // operate code is master setting which does not necessarily match actual frame length
            // therefore, if frames with pdLen equalling zero appear, OD with respective OD length needs to be considered.
            if (pdInLength == 0 && pdOutLength == 0)
            {
                switch (capability)
                {
                    case OperateMSequenceCapabilityCode.CODE_0: odLenOperateAdjusted = 1; break;
                    case OperateMSequenceCapabilityCode.CODE_1: odLenOperateAdjusted = 2; break;
                    case OperateMSequenceCapabilityCode.CODE_6: odLenOperateAdjusted = 8; break;
                    case OperateMSequenceCapabilityCode.CODE_7: odLenOperateAdjusted = 32; break;
                    default: odLenOperateAdjusted = 1; break;
                }
            }
            else // if pd length larger zero, adjust OD Length to measured PD Lengths 
            {
                // For CODE_0 with PD, an input or output of 3 or more bytes gives 2. For example,
                // PD In 3 and PD Out 0 gives 2, while PD In 2 and PD Out 1 gives 1.
                if (capability == OperateMSequenceCapabilityCode.CODE_0)
                {
                    if (pdInLength == 0 && pdOutLength == 0)
                        odLenOperateAdjusted = 1;
                    else if (pdInLength >= 3 || pdOutLength >= 3)
                        odLenOperateAdjusted = 2;
                    else
                        odLenOperateAdjusted = 1;
                }
                else if (capability == OperateMSequenceCapabilityCode.CODE_4)
                {
                    odLenOperateAdjusted = 1;
                }
                else if (capability == OperateMSequenceCapabilityCode.CODE_5)
                {
                    odLenOperateAdjusted = 2;
                }
                else if (capability == OperateMSequenceCapabilityCode.CODE_6)
                {
                    odLenOperateAdjusted = 8;
                }
                else if (capability == OperateMSequenceCapabilityCode.CODE_7)
                {
                    odLenOperateAdjusted = 32;
                }
                else
                    odLenOperateAdjusted = 0;
            }

            return odLenOperateAdjusted;
        }


        /// <summary>
        /// Maps pre-operate codes 0 to 3 to OD lengths of 1, 2, 8 and 32 bytes.
        /// </summary>
        private int calcOdLenPreOperate(PreOperateMSequenceCapabilityCode capability)
        {
            int odLenPreOperateAdjusted = 0;
            switch (capability)
            {
                case PreOperateMSequenceCapabilityCode.CODE_0: odLenPreOperateAdjusted = 1; break;
                case PreOperateMSequenceCapabilityCode.CODE_1: odLenPreOperateAdjusted = 2; break;
                case PreOperateMSequenceCapabilityCode.CODE_2: odLenPreOperateAdjusted = 8; break;
                case PreOperateMSequenceCapabilityCode.CODE_3: odLenPreOperateAdjusted = 32; break;
                default: odLenPreOperateAdjusted = 1; break;
            }
            return odLenPreOperateAdjusted;
        }


        /// <summary>
        /// Turns a PD descriptor byte into a length in bytes. For example, 0x10 has bit 7 clear and
        /// bit count 16, which gives 2 bytes.
        /// </summary>
        private int calcPdLenOfOd(byte od)
        {
            int len;
            // Bit 7 clear: length is in bits (bits 4..0); 0 gives 0 bytes, 1..8 give 1 byte, 9..31
            // give 2 bytes.
            if ((od & 0x80) == 0)
            {
                var code = od & 0x1F;
                if (code == 0)
                    len = 0;
                else if (code <= 8)
                    len = 1;
                else
                    len = 2;
            }
            else
            {
                // With bit 7 set, bits 4-0 count bytes minus one. For example, 0x85 gives code 5,
                // which gives 6 bytes. Codes 0 and 1 give 0.
                var code = od & 0x1F;
                if (code < 2)
                    len = 0;
                else
                    len = code + 1;
            }
            return len;
        }

        /// <summary>
        /// Used to indicate update of any property. Always updates the entire class.
        /// </summary>
        /// <param name="propertyName"></param>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            // A null check stops the raise when no handler is subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
