/*
 * Rebuilds IO-Link events from frames fed one by one in capture order, keeping its place in a
 * state machine between ParseFrame calls. A diagnosis access at address 0 starts: a master write
 * yields a confirmation at once, a read whose status byte has bit 7 clear is decoded alone as a
 * type 1 event, and one with bit 7 set starts a type 2 event that needs reads at consecutive
 * addresses for qualifier, code high byte and code low byte. ParseFrame returns the event on the
 * frame that completes it and null otherwise.
 */
using System;

namespace Ellenex.IolinkAnalyzer {
  internal class IolinkEventParser {
    private enum ParseState {
      STATUS_CODE,
      EVENT_QUALIFIER,
      EVENT_CODE_1,
      EVENT_CODE_2,
      POST_EVENT
    }

    /// <summary>
    /// Which byte the next matching diagnosis read should carry; kept across ParseFrame calls.
    /// </summary>
    private ParseState state = ParseState.STATUS_CODE;
    private IolinkEvent currentEvent = null;

    // A simple counter to give events unique IDs
    private int _uniqueEventIdCounter = 0;
    /// <summary>
    /// Diagnosis address of the next expected byte: status code at 0, qualifier at 1, code at 2 and
    /// 3, and a following event's qualifier at 4.
    /// </summary>
    private int _expectedAddress;

    public IolinkEventParser() {
      RestartParsing();
    }

    /// <summary>
    /// Also restarts event Ids at 0; _expectedAddress is left alone because each type 2 start sets
    /// it to 1.
    /// </summary>
    public void RestartParsing() {
      state = ParseState.STATUS_CODE;
      currentEvent = null;
      _uniqueEventIdCounter = 0;
    }

    public IolinkEvent ParseFrame(Frame frame) {
      bool addToList = false;

      if (frame == null) {
        return null;
      }

      if (frame.OnRequestData.Length == 0) {
        return null;
      }

      byte data = frame.OnRequestData[0];

      switch (state) {
        case ParseState.STATUS_CODE:
          // In this state frames on other channels or addresses are skipped and return null.
          if (frame.ComChannel == ComChannel.DIAGNOSIS && frame.Address == 0) {
            if (frame.AccessType == AccessType.ACCESS_WRITE) {
              currentEvent = new IolinkEvent();
              currentEvent.StartFrameId = frame.Id;
              currentEvent.StartFrame = frame;
              currentEvent.EndFrameId = frame.Id;
              currentEvent.OperateState = frame.OperateState;
              currentEvent.IsConfirmation = true;
              addToList = true;
            } else if ((data & 0b10000000) != 0) {        // Type 2
              currentEvent = new IolinkEvent();
              currentEvent.StartFrameId = frame.Id;
              currentEvent.StartFrame = frame;
              currentEvent.OperateState = frame.OperateState;
              currentEvent.IsConfirmation = false;
              currentEvent.StatusCodeType = StatusCodeType.TYPE_2;
              currentEvent.ActivatedEvents = new ActivatedEvents(data);

              _expectedAddress = 1;

              state = ParseState.EVENT_QUALIFIER;
            } else {                                      // Type 1
              currentEvent = parseType1Event(frame);
              currentEvent.EndFrameId = frame.Id;
              addToList = true;
            }
          }
          break;
        case ParseState.EVENT_QUALIFIER:
          // Other frames, such as process data or a diagnosis access at another address, leave the
          // state as it is; only ISDU or page traffic abandons the partial event.
          if (frame.ComChannel == ComChannel.DIAGNOSIS && frame.Address == _expectedAddress && frame.AccessType == AccessType.ACCESS_READ) {
            parseEventQualifier(currentEvent, frame);
            _expectedAddress++;
            state = ParseState.EVENT_CODE_1;
          } else if (frame.ComChannel == ComChannel.ISDU) {
            state = ParseState.STATUS_CODE;
          } else if (frame.ComChannel == ComChannel.PAGE) {
            state = ParseState.STATUS_CODE;
          }
          break;
        case ParseState.EVENT_CODE_1:
          if (frame.ComChannel == ComChannel.DIAGNOSIS && frame.Address == _expectedAddress && frame.AccessType == AccessType.ACCESS_READ) {
            // High byte first: code bytes 0x12 then 0x34 give 0x1200, then 0x1234 once the low
            // byte is ORed in.
            currentEvent.EventCode = (ushort)(data << 8);
            _expectedAddress++;
            state = ParseState.EVENT_CODE_2;
          } else if (frame.ComChannel == ComChannel.ISDU) {
            state = ParseState.STATUS_CODE;
          } else if (frame.ComChannel == ComChannel.PAGE) {
            state = ParseState.STATUS_CODE;
          }
          break;
        case ParseState.EVENT_CODE_2:
          if (frame.ComChannel == ComChannel.DIAGNOSIS && frame.Address == _expectedAddress && frame.AccessType == AccessType.ACCESS_READ) {
            currentEvent.EventCode |= data;
            currentEvent.EndFrameId = frame.Id;
            addToList = true;
            _expectedAddress++;
            state = ParseState.POST_EVENT;
          } else if (frame.ComChannel == ComChannel.ISDU) {
            state = ParseState.STATUS_CODE;
          } else if (frame.ComChannel == ComChannel.PAGE) {
            state = ParseState.STATUS_CODE;
          }
          break;
        case ParseState.POST_EVENT:
          // A further read at the next address starts another event of the same status code, built
          // from a clone of the one just returned rather than a fresh object.
          if (frame.ComChannel == ComChannel.DIAGNOSIS && frame.Address == _expectedAddress && frame.AccessType == AccessType.ACCESS_READ) {
            currentEvent = (IolinkEvent)currentEvent.Clone();
            parseEventQualifier(currentEvent, frame);
            _expectedAddress++;
            state = ParseState.EVENT_CODE_1;
          } else if (frame.ComChannel == ComChannel.DIAGNOSIS && frame.Address == 0 && frame.AccessType == AccessType.ACCESS_WRITE) {
            currentEvent = new IolinkEvent();
            currentEvent.StartFrameId = frame.Id;
            currentEvent.StartFrame = frame;
            currentEvent.EndFrameId = frame.Id;
            currentEvent.OperateState = frame.OperateState;
            currentEvent.IsConfirmation = true;
            addToList = true;
            state = ParseState.STATUS_CODE;
          } else {
            // Anything else ends the sequence without re-examining this frame as a new status
            // code.
            state = ParseState.STATUS_CODE;
          }
          break;
      }

      if (addToList) {
        // Ids are handed out only when an event is returned, so they run without gaps.
        currentEvent.Id = _uniqueEventIdCounter++;
        return currentEvent;
      } else {
        return null;
      }
    }

    /// <summary>
    /// Bits 0-2 give the instance, bit 3 the source, bits 4-5 the type and bits 6-7 the mode.
    /// Example: 0xA4 has instance bits 100 (APPLICATION), bit 3 clear (DEVICE), type 2 and mode 2.
    /// </summary>
    private void parseEventQualifier(IolinkEvent ev, Frame frame) {
      byte data = frame.OnRequestData[0];
      switch (data & 0b00000111) {
        case 0: ev.Instance = EventInstance.UNKNOWN; break;
        case 1:
        case 2:
        case 3: ev.Instance = EventInstance.RESRVED; break;
        case 4: ev.Instance = EventInstance.APPLICATION; break;
        default: ev.Instance = EventInstance.RESRVED; break;
      }

      switch (data & 0b00001000) {
        case 0b00000000: ev.Source = EventSource.DEVICE; break;
        default: ev.Source = EventSource.MASTER; break;
      }

      ev.Type = (EventType)((data & 0b00110000) >> 4);
      ev.Mode = (EventMode)((data & 0b11000000) >> 6);
    }

    /// <summary>
    /// A type 1 status byte carries no qualifier, so fixed values are used and the code comes from
    /// the first matching test: any of bits 0, 1 or 3, then bit 2, then bit 4. Example: 0x14 has
    /// bit 2 but none of bits 0, 1, 3, giving 0x6320.
    /// </summary>
    private IolinkEvent parseType1Event(Frame frame) {
      byte b = frame.OnRequestData[0];
      IolinkEvent ev = new IolinkEvent();
      ev.StartFrameId = frame.Id;
      ev.StartFrame = frame;
      ev.IsConfirmation = false;
      ev.OperateState = frame.OperateState;
      ev.StatusCodeType = StatusCodeType.TYPE_1;
      ev.Source = EventSource.DEVICE;
      ev.Instance = EventInstance.APPLICATION;
      ev.Type = EventType.NOTIFICATION;
      ev.Mode = EventMode.SINGLE_SHOT;
      if ((b & 0b00001011) != 0) {
        ev.EventCode = 0xFF80;
      } else if ((b & 0b00000100) != 0) {
        ev.EventCode = 0x6320;
      } else if ((b & 0b00010000) != 0) {
        ev.EventCode = 0xFF10;
      } else {
        ev.EventCode = 0x0000;
      }

      return ev;
    }
  }
}
