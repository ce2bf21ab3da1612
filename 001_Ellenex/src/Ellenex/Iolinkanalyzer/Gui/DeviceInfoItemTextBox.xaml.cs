/*
 * A user control shaped like DeviceInfoCheckBox, with a ViewModel dependency property carrying the
 * IolinkDeviceInfoItemViewModel that its markup binds to.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellenex.IolinkAnalyzer.Gui
{
  /// <summary>
  /// Interaction logic for DeviceInfoItemTextBox.xaml
  /// </summary>
  internal partial class DeviceInfoItemTextBox : UserControl
  {
    public DeviceInfoItemTextBox()
    {
      InitializeComponent();
    }

    public static readonly DependencyProperty ViewModelProperty =
      DependencyProperty.Register("ViewModel", typeof(IolinkDeviceInfoItemViewModel), typeof(DeviceInfoItemTextBox));

    /// <summary>
    /// The wrapper only forwards to GetValue and SetValue; WPF bindings set the dependency property
    /// directly, so logic added here would be skipped.
    /// </summary>
    public IolinkDeviceInfoItemViewModel ViewModel
    {
      get { return (IolinkDeviceInfoItemViewModel)GetValue(ViewModelProperty); }
      set { SetValue(ViewModelProperty, value); }
    }
  }
}
