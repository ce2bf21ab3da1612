/*
 * Keeps running counts of frames, frames with errors, ISDUs and events, raising PropertyChanged
 * with the property's name whenever a count is set; Reset sets all four back to zero.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ellenex.IolinkAnalyzer
{
	internal class IolinkParserStatistics : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private int _framesTotal;
		private int _framesWithError;
		private int _isdusTotal;
		private int _eventsTotal;

		public int FramesTotal { get => _framesTotal; set { _framesTotal = value; NotifyPropertyChanged("FramesTotal"); } }
		/// <summary>
		/// Also notifies HasFramesWithError, because that read-only flag is derived from this count
		/// and has no setter of its own to raise it.
		/// </summary>
		public int FramesWithError { get => _framesWithError; set { _framesWithError = value; NotifyPropertyChanged("FramesWithError"); NotifyPropertyChanged("HasFramesWithError"); } }
		public bool HasFramesWithError { get => _framesWithError > 0; }
		public int IsdusTotal { get => _isdusTotal; set { _isdusTotal = value; NotifyPropertyChanged("IsdusTotal"); } }
		public int EventsTotal { get => _eventsTotal; set { _eventsTotal = value; NotifyPropertyChanged("EventsTotal"); } }

		public IolinkParserStatistics()
		{
			// No handler can be attached yet, so this zeroing raises no events.
			Reset();
		}

		public void Reset()
		{
			FramesTotal = 0;
			IsdusTotal = 0;
			EventsTotal = 0;
			FramesWithError = 0;
		}

		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

	}
}
