using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Ellenex.Util;

namespace Ellenex.IolinkAnalyzer.Gui
{
  /// <summary>
  /// This class is used for binding the data grid view caontrol. This is done without an attached
  /// table adapter. This is much easier to implement. The caller only sends a data class. Sending
  /// the frame object directy caused problems since the generation if the columns was based on the
  /// properties, but those only work with get and set. The properties generates from the FIeld
  /// statements are ignored.
  /// </summary>
  public class FrameViewModel : INotifyPropertyChanged
  {
    private bool _isSelected = false;


    /// <summary>
    /// The frame is fixed after construction, so the table getters below never raise change
    /// notifications.
    /// </summary>
    public Frame Frame { get; private set; }


    public FrameViewModel(Frame frame)
    {
      this.Frame = frame;
    }


    #region PropertiesForTable

    /// <summary>
    /// The only property with its own state and the only one that notifies. All the others read the
    /// frame on each get.
    /// </summary>
    public bool IsSelected
    {
      get
      {
        return this._isSelected;
      }
      set
      {
        this._isSelected = value;
        this.NotifyPropertyChanged("IsSelected");
      }
    }


    public String OperateState
    {
      get
      {
        return this.Frame.OperateState.ToString();
      }
    }


    public String ComSpeed
    {
      get
      {
        // Speed and the timestamps come from the raw frame, the other columns from the decoded
        // frame.
        return this.Frame.RawFrame.Speed.ToString();
      }
    }


    public String AccessType
    {
      get
      {
        return this.Frame.AccessType.ToString();
      }
    }


    public String CommChannel
    {
      get
      {
        return this.Frame.ComChannel.ToString();
      }
    }


    public String Address
    {
      get
      {
        return this.Frame.Address.ToString();
      }
    }


    public String FrameType
    {
      get
      {
        return this.Frame.MSequenceType.ToString();
      }
    }


    public String PDOut
    {
      get
      {
        return ByteArrayConverter.ByteArrayToHexString(this.Frame.ProcessDataOut, this.Frame.ProcessDataOutLen);
      }
    }


    public String PDIn
    {
      get
      {
        return ByteArrayConverter.ByteArrayToHexString(this.Frame.ProcessDataIn, this.Frame.ProcessDataInLen);
      }
    }


    public String OD
    {
      get
      {
        return ByteArrayConverter.ByteArrayToHexString(this.Frame.OnRequestData, this.Frame.OnRequestDataLen);
      }
    }


    public String PDValid
    {
      get
      {
        return this.Frame.PDValid.ToString();
      }
    }


    public String EventFlag
    {
      get
      {
        return this.Frame.EventFlag.ToString();
      }
    }


    /// <summary>
    /// Green only when the device checksum matches and the device part parsed without error. Either
    /// failure shows red.
    /// </summary>
    public Color DeviceChecksumBgColor
    {
      get
      {
        if (this.Frame.IsDeviceChecksumCorrect && !this.Frame.ParsingErrorDevicePart)
        {
          return System.Windows.Media.Colors.PaleGreen;
        }

        return System.Windows.Media.Colors.PaleVioletRed;
      }
    }


    public String DeviceChecksumCalculated
    {
      get
      {
        return this.Frame.DeviceChecksumCalculated.ToString();
      }
    }


    public String RawData
    {
      get
      {
        return ByteArrayConverter.ByteArrayToHexString(this.Frame.RawBytes, this.Frame.RawDataLen);
      }
    }


    public DateTime SystemTimestamp
    {
      get
      {
        return this.Frame.RawFrame.SystemTimestamp;
      }
    }


    /// <summary>
    /// Lets the view tell an unset SystemTimestamp apart from a real one.
    /// </summary>
    public bool IsSystemTimestampSet
    {
      get
      {
        return this.Frame.RawFrame.IsSystemTimestampSet;
      }
    }


    public String RawDataMaster
    {
      get
      {
        // Only a correct master checksum lets the bytes be split at MasterDataLength. Otherwise
        // all RawDataLen bytes are shown in this column.
        if (this.Frame.IsMasterChecksumCorrect)
        {
          return ByteArrayConverter.ByteArrayToHexString(this.Frame.RawBytes, this.Frame.MasterDataLength);
        }
        else
        {
          return ByteArrayConverter.ByteArrayToHexString(this.Frame.RawBytes, this.Frame.RawDataLen);
        }
      }
    }


    public String RawDataDevice
    {
      get
      {
        // Empty when the master checksum is wrong, because RawDataMaster then already shows the
        // whole frame.
        if (this.Frame.IsMasterChecksumCorrect)
        {
          return ByteArrayConverter.ByteArrayToHexString(this.Frame.RawBytes, this.Frame.MasterDataLength, this.Frame.DeviceDataLength);
        }
        else
        {
          return "";
        }
      }
    }


    /// <summary>
    /// Same flag as the checksum colour uses, but without the parsing-error check.
    /// </summary>
    public bool IsDeviceChecskumCorrect
    {
      get
      {
        return this.Frame.IsDeviceChecksumCorrect;
      }
    }


    #endregion /* PropertiesForTable*/

    #region NotifyProperty

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Notifies the property changed event. This is needed to update the user interface on
    /// change of a property.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    public void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
    {
      // Null until a binding subscribes. Then no event is raised.
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    #endregion /* NotifyProperty */
  }
}
