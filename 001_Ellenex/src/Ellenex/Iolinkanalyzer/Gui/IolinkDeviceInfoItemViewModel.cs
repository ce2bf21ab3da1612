/*
 * Wraps a DeviceInfoItem for binding: each getter reads the item's ASCII text, boolean value or
 * set flag on every call, and any change the item reports is passed on as a change of all
 * properties.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ellenex.IolinkAnalyzer.Gui
{
  /// <summary>
  /// This class implements the VM for showing decive info items in the columns
  /// of the device info tab.
  /// </summary>
  internal class IolinkDeviceInfoItemViewModel : INotifyPropertyChanged
  {
    private DeviceInfoItem _item;

    public IolinkDeviceInfoItemViewModel(DeviceInfoItem item)
    {
      _item = item;

      // The item keeps a reference to this view model through this handler while the subscription
      // lasts.
      _item.PropertyChanged += _item_PropertyChanged;
    }

    public string AsciiString
    {
      get
      {
        return _item.GetAsciiString();
      }
    }

    public bool BoolValue
    {
      get
      {
        return _item.GetBoolValue();
      }
    }

    public bool IsSet
    {
      get
      {
        return _item.IsSet;
      }
    }


    private void _item_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // An empty property name tells WPF that all properties changed, so AsciiString, BoolValue
      // and IsSet refresh together.
      NotifyPropertyChanged(String.Empty);
    }


    public event PropertyChangedEventHandler PropertyChanged;
    private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
