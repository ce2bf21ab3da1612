/*
 * Holds the parser mode and a nested frame-parser settings object, raising PropertyChanged for its
 * own Mode and relaying every change the nested object reports under that object's property name,
 * so one listener here sees both.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Ellenex.IolinkAnalyzer
{
	public class IolinkParserSettings : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private ParserMode _parserMode;
		public ParserMode Mode
		{
			get => _parserMode;
			set
			{
				_parserMode = value;
				// Passes an empty name, which by INotifyPropertyChanged convention tells listeners
				// that every property may have changed.
				NotifyPropertyChanged(string.Empty);
			}
		}

		public IolinkFrameParserSettings FrameParserSettings{ get; set; }

		public IolinkParserSettings()
		{
			FrameParserSettings = new IolinkFrameParserSettings();
			FrameParserSettings.PropertyChanged += new PropertyChangedEventHandler(propertyChangedHandler);
		}

		private void propertyChangedHandler(object sender, PropertyChangedEventArgs e)
		{
			NotifyPropertyChanged(e.PropertyName);
		}
		public override string ToString()
		{
			return $"{Mode} [{FrameParserSettings}]";
		}

		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
