/*
 * Turns on-request bytes of diagnosis frames into IolinkEvent objects, reading one byte per frame.
 * A diagnosis write yields a confirmation event at once. Diagnosis reads drive a state machine: a
 * status byte with bit 7 clear is a complete legacy event. A status byte with bit 7 set starts an
 * extended event, and the next three diagnosis reads complete it with a qualifier and a two-byte
 * code. Frames on other channels leave the state unchanged and yield null.
 */
using System;
namespace Ellenex.Iolink
{
	public class IolinkEvent
	{
		/// <summary>
		/// Result of IolinkEventParser; EndFrameId is set only for legacy events.
		/// </summary>
		public bool IsLegacyType;
		public bool IsConfirmation;
		public StatusCodeType StatusCodeType;
		public ActivatedEvents ActivatedEvents;
		public ushort EventCode;
		public EventInstance Instance;
		public EventSource Source;
		public EventType Type;
		public EventMode Mode;
		public int Id;
		public OperateState OperateState;
		public int StartFrameId;
		public int EndFrameId;
        public Frame StartFrame = new Frame();
	}

	class IolinkEventParser
	{
		enum ParseState
		{
			STATUS_CODE,
			EVENT_QUALIFIER,
			EVENT_CODE_1,
			EVENT_CODE_2,
			WAIT_FOR_END_OF_FRAME
		}

		/// <summary>
		/// The state and currentEvent persist between parseFrame calls, so one extended event can
		/// span several frames.
		/// </summary>
		ParseState state;
		IolinkEvent currentEvent = null;

		public IolinkEventParser()
		{
			RestartParsing();
		}

		public void RestartParsing()
		{
			state = ParseState.STATUS_CODE;
			currentEvent = null;
		}

		public IolinkEvent parseFrame(Frame frame)
		{
			bool completeEvent = false;
			bool eodReached = true;

			// Only OnRequestData[0] is read, and eodReached stays true, so EVENT_CODE_2 always
			// returns to STATUS_CODE.
			for (int i = 0; i < 1; i++)
			{
				byte b = frame.OnRequestData[i];

				eodReached = true;

				if (frame.ComChannel == ComChannel.DIAGNOSIS && frame.AccessType == AccessType.ACCESS_WRITE)
				{
					// Event is confirmed.
					currentEvent = new IolinkEvent();
					// A confirmation replaces any extended event that is still being assembled and
					// resets the state.
					currentEvent.StartFrameId = frame.Id;
					currentEvent.StartFrame = frame;
					currentEvent.IsConfirmation = true;
					currentEvent.OperateState = frame.OperateState;
					completeEvent = true;
					state = ParseState.STATUS_CODE;
				}
				else if (frame.ComChannel == ComChannel.DIAGNOSIS && frame.AccessType == AccessType.ACCESS_READ)
				{
					switch (state)
					{
						case ParseState.STATUS_CODE:
							// Is legacy or extended?
							currentEvent = new IolinkEvent();
							currentEvent.StartFrameId = frame.Id;
							currentEvent.StartFrame = frame;
							completeEvent = false;
							currentEvent.IsConfirmation = false;
							currentEvent.OperateState = frame.OperateState;

							// For example, 0x85 is extended with events E0 and E2 active, while
							// 0x05 is a legacy event with code 5.
							if ((b & 0x80) != 0)
							{
								// Extended format.
								currentEvent.IsLegacyType = false;
								currentEvent.ActivatedEvents = new ActivatedEvents(b);
								state = ParseState.EVENT_QUALIFIER;
							}
							else
							{
								// Legacy format
								currentEvent.IsLegacyType = true;
								currentEvent.EventCode = (ushort)(b & 0x1F);
								currentEvent.EndFrameId = frame.Id;
								completeEvent = true;
							}
							break;
						case ParseState.EVENT_QUALIFIER:
							// For example, 0x5C gives instance 4 (APPLICATION), bit 3 set
							// (MASTER), type 1 and mode 1.
							if ((b & 0x07) == 0)
							{
								currentEvent.Instance = EventInstance.UNKNOWN;
							}
							else if ((b & 0x07) >= 1 && (b & 0x07) <= 3)
							{
								currentEvent.Instance = EventInstance.RESRVED;
							}
							else if ((b & 0x07) == 4)
							{
								currentEvent.Instance = EventInstance.APPLICATION;
							}
							else
							{
								currentEvent.Instance = EventInstance.RESRVED;
							}
							// Bit 3 is the source: 0 for the device, 1 for the master.
							if ((b & 0x08) != 0)
							{
								currentEvent.Source = EventSource.MASTER;
							}
							else
							{
								currentEvent.Source = EventSource.DEVICE;
							}
	
							currentEvent.Type = (EventType)((b & 0x30) >> 4);
							currentEvent.Mode = (EventMode)((b & 0xc0) >> 6);
							state = ParseState.EVENT_CODE_1;
							break;
						case ParseState.EVENT_CODE_1:
							// The high byte comes first: 0x18 and then 0x00 give code 0x1800.
							currentEvent.EventCode = (ushort)(b << 8);
							state = ParseState.EVENT_CODE_2;
							break;
						case ParseState.EVENT_CODE_2:
							currentEvent.EventCode |= b;
							completeEvent = true;
							if (eodReached)
							{
								state = ParseState.STATUS_CODE;
							}
							else
							{
								state = ParseState.WAIT_FOR_END_OF_FRAME;
							}
							break;
						case ParseState.WAIT_FOR_END_OF_FRAME:
							if (eodReached)
							{
								state = ParseState.STATUS_CODE;
							}
							break;
					}
				}
			}

			// An unfinished extended event is kept internally, and null is returned until it
			// completes.
			if (completeEvent)
			{
				return currentEvent;
			}
			else
			{
				return null;
			}

		}
	}
}
