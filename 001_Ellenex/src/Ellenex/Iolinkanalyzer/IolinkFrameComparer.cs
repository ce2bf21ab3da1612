/*
 * Compares two raw frames and reports only the first difference found, baud rate before raw bytes.
 */
using System.Linq;

namespace Ellenex.IolinkAnalyzer {
  class FrameCompareOptions {
    public bool IgnoreTimestamp { get; set; }

    public FrameCompareOptions() {
      IgnoreTimestamp = true;
    }
  }

  class IolinkFrameComparer {
    /// <summary>
    /// A speed mismatch hides any data mismatch; NO_ERROR needs equal speed and byte-identical
    /// RawData.
    /// </summary>
    public static FrameCompareError Compare(FrameCompareOptions options, IolinkRawFrame a, IolinkRawFrame b) {
      FrameCompareError error = FrameCompareError.NO_ERROR;

      if (a.Speed != b.Speed) {
        error = FrameCompareError.BAUDRATE_MISMATCH;
      } else if (!Enumerable.SequenceEqual(a.RawData, b.RawData)) {
        error = FrameCompareError.RAW_DATA_MISMATCH;
      }

      return (error);
    }
  }
}
