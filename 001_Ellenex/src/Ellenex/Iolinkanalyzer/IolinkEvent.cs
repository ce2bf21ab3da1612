/*
 * Models a decoded IO-Link event and its set of activated event flags, both as data to display and
 * deep-copy. ActivatedEvents unpacks the low six bits of a byte into flags and prints them as
 * labels. IolinkEvent keeps its fields public and offers text properties that blank every field
 * except the status code type when the event is a confirmation. Clone on either class copies the
 * flag array, so a clone's flags can change without affecting the original.
 */
using System;

namespace Ellenex.IolinkAnalyzer
{
    public class ActivatedEvents : ICloneable
    {
        /// <summary>
        /// Index i holds bit i of the byte and prints as label e(i+1); bits 6 and 7 are not read.
        /// </summary>
        private bool[] activatedEvents = new bool[6];

        public ActivatedEvents(byte b)
        {
            activatedEvents[0] = (b & 1) != 0;
            activatedEvents[1] = (b & 2) != 0;
            activatedEvents[2] = (b & 4) != 0;
            activatedEvents[3] = (b & 8) != 0;
            activatedEvents[4] = (b & 16) != 0;
            activatedEvents[5] = (b & 32) != 0;
        }

        public ActivatedEvents() :this(0)
        {

        }

        /// <summary>
        /// Example: byte 0x05 sets indexes 0 and 2 and prints "e1 e3"; with no flags set, the
        /// result is an empty string.
        /// </summary>
        public override string ToString()
        {
            string txt = "";

            for (int i = 0; i < activatedEvents.Length; i++)
            {
                if (activatedEvents[i])
                {
                    txt = txt + "e" + (i + 1).ToString();
                    txt = txt + " ";
                }
            }

            return txt.TrimEnd();
        }

        public object Clone()
        {
            // MemberwiseClone alone would share the array, so the array is replaced by a copy.
            var activatedEventsClone = (ActivatedEvents)this.MemberwiseClone();
            activatedEventsClone.activatedEvents = (bool[])this.activatedEvents.Clone();

            return activatedEventsClone;
        }
    }

    public class IolinkEvent : ICloneable
    {
        public bool IsLegacyType;
        public bool IsConfirmation;
        public StatusCodeType StatusCodeType;
        public ActivatedEvents ActivatedEvents;
        public UInt16 EventCode;
        public EventInstance Instance;
        public EventSource Source;
        public EventType Type;
        public EventMode Mode;
        public int Id;
        public OperateState OperateState;
        public int StartFrameId;
        public int EndFrameId;

        /// <summary>
        /// Starts as a fresh Frame rather than null.
        /// </summary>
        public Frame StartFrame = new Frame();

        /// <summary>
        /// For confirmations, the text properties below return an empty string, which leaves
        /// StatusCodeTypeText's "CONFIRM" as the only non-empty text.
        /// </summary>
        public string IsLegacyTypeText
        {
            get
            {
                if (!IsConfirmation)
                {
                    return this.IsLegacyType.ToString();
                }
                else
                {
                    return "";
                }
            }
        }



        public string ActivatedEventsText
        {
            get
            {
                if (!IsConfirmation)
                {
                    if (this.ActivatedEvents != null)
                    {
                        return this.ActivatedEvents.ToString();
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }
        }

        public string EventCodeText
        {
            get
            {
                if (!IsConfirmation)
                {
                    // Prints hexadecimal without prefix or padding; for example, EventCode 0x1800
                    // prints "1800".
                    return string.Format("{0:X}", this.EventCode);
                }
                else
                {
                    return "";
                }
            }
        }

        public string InstanceText
        {
            get
            {
                if (!IsConfirmation)
                {
                    return this.Instance.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public string SourceText
        {
            get
            {
                if (!IsConfirmation)
                {
                    return this.Source.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public string TypeText
        {
            get 
            {
                if (!IsConfirmation)
                {
                    return this.Type.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public string ModeText
        {
            get
            {
                if (!IsConfirmation)
                {
                    return this.Mode.ToString();
                }
                else
                {
                    return "";
                }
            }
        }

        public string StatusCodeTypeText
        {
            get
            {
                if (!IsConfirmation)
                {
                   return this.StatusCodeType.ToString();
                }
                else
                {
                    // Confirmations report this fixed label in place of the status code type.
                    return "CONFIRM";
                }
            }
        }

        public object Clone()
        {
            var eventClone = (IolinkEvent)this.MemberwiseClone();
            // The flag object is copied when present, but StartFrame is still the same object in
            // both the clone and the original.
            eventClone.ActivatedEvents = this.ActivatedEvents != null ? (ActivatedEvents)this.ActivatedEvents.Clone() : null;

            return eventClone;
        }
    }
}
