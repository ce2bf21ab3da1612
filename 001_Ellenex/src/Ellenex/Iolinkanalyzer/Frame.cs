/*
 * Holds one decoded IO-Link message as filled in by IolinkFrameParser: MC fields, CKT sequence
 * type, process and on-request data with their used lengths, checksums read from the wire beside
 * those recomputed from the raw bytes, and flags for data that ended or overflowed early. The
 * computed properties classify the frame by combining checksum validity with access type, channel
 * and address, and split RawDataLen into master and device parts. The command and page-read
 * classifiers all require a matching master checksum, so a corrupt MC or CKT is never taken as one
 * of them.
 */
namespace Ellenex.IolinkAnalyzer {
  public class Frame {
    internal const int PROCESS_DATA_LENGTH_MAX = 32;
    internal const int ON_REQUEST_DATA_LENGTH_MAX = 32;
    internal const int FRAME_OVERHEAD_LENGTH = 3;           // MC + CKT + CKS


    public int Id { get; set; }
    public AccessType AccessType { get; set; }
    public ComChannel ComChannel { get; set; }
    public int Address { get; set; }

    public MSequenceType MSequenceType { get; set; }
    public byte[] ProcessDataIn { get; set; }
    public uint ProcessDataInLen { get; set; }
    public byte[] ProcessDataOut { get; set; }
    public uint ProcessDataOutLen { get; set; }
    public byte[] OnRequestData { get; set; }
    public uint OnRequestDataLen { get; set; }

    public uint MasterChecksum { get; set; }
    public uint DeviceChecksum { get; set; }
    public uint MasterChecksumCalculated { get; set; }
    public uint DeviceChecksumCalculated { get; set; }

    public EventFlag EventFlag { get; set; }
    public PDValid PDValid { get; set; }

    public byte[] RawBytes { get; set; }
    public uint RawDataLen { get; set; }

    public OperateState OperateState { get; set; }
    public bool ParsingErrorDevicePart { get; set; }
    public bool ParsingErrorMasterPart { get; set; }

    /// <summary>
    /// Falls back to 0 when no raw frame is attached, as for a Frame made by the constructor alone.
    /// </summary>
    public double TimestampSeconds {
      get {
        if (RawFrame != null) {
          return RawFrame.Timestamp.StampSeconds;
        } else {
          return 0d;
        }
      }
    }

    /// <summary>
    /// Set by the parser; IsWakeupAttempt and the properties built on it dereference it, so it has
    /// to be set before they are read.
    /// </summary>
    internal IolinkRawFrame RawFrame { get; set; }

    internal Frame() {
      ProcessDataIn = new byte[PROCESS_DATA_LENGTH_MAX];
      ProcessDataOut = new byte[PROCESS_DATA_LENGTH_MAX];
      // Worst-case size 2 * 32 + 32 + 3 = 99 bytes; the parser replaces this array with an exact
      // copy of the captured bytes.
      RawBytes = new byte[2 * PROCESS_DATA_LENGTH_MAX + ON_REQUEST_DATA_LENGTH_MAX + FRAME_OVERHEAD_LENGTH];
      OnRequestData = new byte[ON_REQUEST_DATA_LENGTH_MAX];
    }

    internal bool IsWakeupAttempt {
      get {
        return (RawFrame.IsWakeupFrame);
      }
    }

    internal bool IsWakeupWithSuccess {
      get {
        var success = false;
        if (IsWakeupAttempt && IsMasterAndDeviceChecksumCorrect) {
          success = true;
        }
        return (success);
      }
    }

    internal bool IsWakeupWithoutSuccess {
      get {
        return (IsWakeupAttempt && (!IsWakeupWithSuccess));
      }
    }

    public bool IsMasterChecksumCorrect {
      get {
        return (MasterChecksum == MasterChecksumCalculated);
      }
    }

    public bool IsDeviceChecksumCorrect {
      get {
        // With two bytes or fewer only MC and CKT were captured, so there is no CKS and the device
        // part counts as wrong even if both stored and computed values are 0.
        if (RawDataLen <= 2) {
          return false;
        } else {
          return ((DeviceChecksum == DeviceChecksumCalculated) && (ParsingErrorDevicePart == false));
        }
      }
    }

    public bool IsMasterAndDeviceChecksumCorrect {
      get {
        return IsMasterChecksumCorrect && IsDeviceChecksumCorrect;
      }
    }

    /// <summary>
    /// Operate, PreOperate and Fallback are master writes to page address 0, told apart only by the
    /// command byte in OnRequestData[0].
    /// </summary>
    internal bool IsOperateCmd {
      get {
        return (IsMasterChecksumCorrect && AccessType == AccessType.ACCESS_WRITE && ComChannel == ComChannel.PAGE
          && Address == 0 && OnRequestData[0] == (byte)MasterCommand.DEVICE_OPERATE);
      }
    }

    internal bool IsPreOperateCmd {
      get {
        return (IsMasterChecksumCorrect && AccessType == AccessType.ACCESS_WRITE && ComChannel == ComChannel.PAGE
          && Address == 0 && OnRequestData[0] == (byte)MasterCommand.DEVICE_PREOPERATE);
      }
    }

    internal bool IsFallbackCmd {
      get {
        return (IsMasterChecksumCorrect && AccessType == AccessType.ACCESS_WRITE && ComChannel == ComChannel.PAGE
          && Address == 0 && OnRequestData[0] == (byte)MasterCommand.FALLBACK);
      }
    }

    internal bool IsMSequenceCapabilitiyRead {
      get {
        return (IsMasterChecksumCorrect && AccessType == AccessType.ACCESS_READ && ComChannel == ComChannel.PAGE
         && Address == 0x03);
      }
    }

    internal bool IsProcessDataInDescriptorRead {
      get {
        return (IsMasterChecksumCorrect && AccessType == AccessType.ACCESS_READ && ComChannel == ComChannel.PAGE
          && Address == 0x05);
      }
    }

    internal bool IsProcessDataOutDescriptorRead {
      get {
        return (IsMasterChecksumCorrect && AccessType == AccessType.ACCESS_READ && ComChannel == ComChannel.PAGE
          && Address == 0x06);
      }
    }

    internal bool IsRevisionIdRead {
      get {
        return (IsMasterChecksumCorrect && AccessType == AccessType.ACCESS_READ && ComChannel == ComChannel.PAGE
          && Address == 0x04);
      }
    }

    /// <summary>
    /// ISDU frames count only at addresses up to 0x10 or exactly 0x1F, and only with both checksums
    /// valid.
    /// </summary>
    internal bool IsIsduTransfer {
      get {
        if (IsMasterAndDeviceChecksumCorrect == true && ComChannel == ComChannel.ISDU) {
          if (Address <= 0x10 || Address == 0x1F) {
            return true;
          }
        }
        return false;
      }
    }
    

    /// <summary>
    /// Both checksums must pass; then any one of page traffic, an ISDU transfer, diagnosis traffic,
    /// a set event flag or a wakeup is enough.
    /// </summary>
    internal bool IsInterestingFrame {
      get {
        return (IsMasterChecksumCorrect && IsDeviceChecksumCorrect
          && (ComChannel == ComChannel.PAGE
            || IsIsduTransfer == true
            || ComChannel == ComChannel.DIAGNOSIS
            || EventFlag == EventFlag.SET
            || IsWakeupAttempt
           ));
      }
    }

    /// <summary>
    /// On writes the OD bytes come from the master, so its checksum suffices; on reads they come
    /// from the device, so both must match.
    /// </summary>
    public bool IsODValid {
      get {
        bool valid = false;
        if (IsMasterChecksumCorrect && AccessType == AccessType.ACCESS_WRITE) {
          valid = true;
        } else if (IsMasterChecksumCorrect && IsDeviceChecksumCorrect && AccessType == AccessType.ACCESS_READ) {
          valid = true;
        } else {
          valid = false;
        }
        return valid;
      }
    }

    /// <summary>
    /// FRAME_OVERHEAD_LENGTH - 1 counts MC and CKT. Example: a write with 2 PD out and 2 OD bytes
    /// gives 2 + 2 + 2 = 6, a read with the same PD gives 4; a bad master checksum gives 0.
    /// </summary>
    internal int MasterDataLength {
      get {
        int masterDataLength = 0;

        if (IsMasterChecksumCorrect) {
          if (AccessType == AccessType.ACCESS_WRITE) {
            masterDataLength = FRAME_OVERHEAD_LENGTH - 1 + (int)ProcessDataOutLen + (int)OnRequestDataLen;
          } else {
            masterDataLength = FRAME_OVERHEAD_LENGTH - 1 + (int)ProcessDataOutLen;
          }
        }

        return masterDataLength;
      }
    }

    /// <summary>
    /// Example: a read with no PD out and RawDataLen 5 gives 5 - 2 = 3; with a bad master checksum
    /// MasterDataLength is 0, so every raw byte counts here.
    /// </summary>
    public int DeviceDataLength {
      get {
        int deviceDataLength = 0;

        if (RawDataLen > MasterDataLength) {
          deviceDataLength = (int)(RawDataLen - MasterDataLength);
        }

        return deviceDataLength;
      }
    }
  }
}
