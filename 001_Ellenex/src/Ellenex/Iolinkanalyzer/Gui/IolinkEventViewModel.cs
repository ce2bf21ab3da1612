/*
 * Read-only wrapper that exposes an IO-Link event's texts and start time as bindable properties.
 * Each getter reads from the wrapped event on every access.
 */
using System;

namespace Ellenex.IolinkAnalyzer.Gui
{
    public class IolinkEventViewModel
    {

        private IolinkEvent ev;

        public IolinkEventViewModel(IolinkEvent ev)
        {
            this.ev = ev;
        }

        /// <summary>
        /// The start time in seconds, taken from the raw frame in which the event started.
        /// </summary>
        public double Timestamp { get { return ev.StartFrame.RawFrame.Timestamp.StampSeconds; } }
        public String StatusCodeType { get { return ev.StatusCodeTypeText; } }
        public String ActivatedEvents { get { return ev.ActivatedEventsText; } }
        public String EventCode { get { return ev.EventCodeText; } }
        public String Type { get { return ev.TypeText; } }
        public String Mode { get { return ev.ModeText; } }
        public String Instance { get { return ev.InstanceText; } }
        public String Source { get { return ev.SourceText; } }
        public String IsLegacyType { get { return ev.IsLegacyTypeText; } }
    }
}
