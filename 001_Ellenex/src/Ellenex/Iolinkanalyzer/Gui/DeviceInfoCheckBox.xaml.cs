/*
 * A user control whose one ViewModel dependency property holds the IolinkDeviceInfoItemViewModel
 * that its markup and callers bind to.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellenex.IolinkAnalyzer.Gui
{
  /// <summary>
  /// Interaction logic for DeviceInfoCheckBox.xaml
  /// </summary>
  internal partial class DeviceInfoCheckBox : UserControl
  {
    public DeviceInfoCheckBox()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Registered without metadata, so the value stays null until it is set or bound.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
      DependencyProperty.Register("ViewModel", typeof(IolinkDeviceInfoItemViewModel), typeof(DeviceInfoCheckBox));

    public IolinkDeviceInfoItemViewModel ViewModel
    {
      get { return (IolinkDeviceInfoItemViewModel)GetValue(ViewModelProperty); }
      set { SetValue(ViewModelProperty, value); }
    }
  }
}
