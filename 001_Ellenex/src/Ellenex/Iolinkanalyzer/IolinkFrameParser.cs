/*
 * Decodes one captured byte sequence into a Frame by walking a state machine over it: MC, CKT,
 * then optional PD out, OD (write or read) and PD in, and finally CKS. The section lengths are not
 * in the bytes; they are fixed at the CKT byte from the M-sequence type, the caller's operate
 * state, OD and PD lengths and legacy flag. Master and device checksums are recomputed with
 * calcChecksum where the master's part ends and at CKS. Data that ends early or overflows a fixed
 * buffer sets parse-error flags instead of throwing.
 */
using System;

namespace Ellenex.IolinkAnalyzer {
  class IolinkFrameParser {
    private enum ParseState {
      MC,
      CKT,
      PD_OUT,
      OD_WRITE,
      OD_READ,
      PD_IN,
      CKS
    }

    /// <summary>
    /// Only one frame is decoded; the loop stops once it is complete and later bytes are ignored.
    /// Empty RawData returns the default Frame with RawFrame unset.
    /// </summary>
    public static Frame ParseRawFrame(IolinkRawFrame rawFrame, OperateState operateState, int odLenPreoperate,
      int odLenOperate, int pdInLen, int pdOutLen, bool isLegacyDevice) {
      ParseState state = ParseState.MC;
      Frame frame = new Frame();
      int pdInLength = 0;
      int pdOutLength = 0;
      int odLength = 0;
      int pdInLenCounter = 0, pdOutLenCounter = 0, odLenCounter = 0;
      int frameId = 0;

      for (int i = 0; i < rawFrame.RawData.Length; i++) {
        byte data = rawFrame.RawData[i];
        var addToList = false;
        // Each state uses this to close the frame with error flags when the capture ends before
        // the expected byte.
        var isLastByte = (i >= rawFrame.RawData.Length - 1);

        switch (state) {
          case ParseState.MC:
            // RawBytes is replaced by an exact copy so checksum offsets index the captured data.
            frame = new Frame();
            frame.RawFrame = rawFrame;
            frame.RawBytes = new byte[rawFrame.RawData.Length];
            frame.RawDataLen = (uint)rawFrame.RawData.Length;
            Array.Copy(rawFrame.RawData, frame.RawBytes, rawFrame.RawData.Length);
            // MC: bit 7 is read/write, bits 5-6 the channel, bits 0-4 the address. Example: 0xA3
            // is a read on PAGE at address 3.
            if ((data & 0b10000000) != 0) {
              frame.AccessType = AccessType.ACCESS_READ;
            } else {
              frame.AccessType = AccessType.ACCESS_WRITE;
            }
            switch ((data & 0b01100000) >> 5) {
              case 0: frame.ComChannel = ComChannel.PROCESS; break;
              case 1: frame.ComChannel = ComChannel.PAGE; break;
              case 2: frame.ComChannel = ComChannel.DIAGNOSIS; break;
              case 3: frame.ComChannel = ComChannel.ISDU; break;
              default: frame.ComChannel = ComChannel.ILLEGAL; break;
            }
            frame.Address = data & 0x1F;

            if (isLastByte) {
              frame.ParsingErrorMasterPart = true;
              frame.ParsingErrorDevicePart = true;
              addToList = true;
            } else {
              state = ParseState.CKT;
            }
            break;
          case ParseState.CKT:
            // CKT: bits 6-7 are the M-sequence type, the low six bits the master's checksum.
            switch ((data & 0b11000000) >> 6) {
              case 0: frame.MSequenceType = MSequenceType.TYPE_0; break;
              case 1: frame.MSequenceType = MSequenceType.TYPE_1; break;
              case 2: frame.MSequenceType = MSequenceType.TYPE_2; break;
              default: frame.MSequenceType = MSequenceType.TYPE_RESERVED; break;
            }
            frame.MasterChecksum = (uint)(data & 0b00111111);

            odLenCounter = 0;
            pdOutLenCounter = 0;
            pdInLenCounter = 0;

            // TYPE_RESERVED and combinations not listed below leave all three lengths at 0, so the
            // next byte is read as CKS.
            if (frame.MSequenceType == MSequenceType.TYPE_0) {
              pdOutLength = 0;
              pdInLength = 0;
              odLength = 1;
            } else if (frame.MSequenceType == MSequenceType.TYPE_1) {
              // In Type 1 with unknown state all lengths stay 0, so the next byte is the CKS.
              if (operateState == OperateState.UNKNOWN) {
                // Nothing to send or receive
              } else if (operateState == OperateState.PRE_OPERATE) {
                odLength = odLenPreoperate;
                pdOutLength = 0;
                pdInLength = 0;
              } else if (operateState == OperateState.OPERATE) {
                // In operate, type 1 carries either PD or OD: on the PROCESS channel odLenOperate
                // (2 for legacy devices) becomes the PD in length for reads or the PD out length
                // for writes; other channels use it as OD length.
                if (isLegacyDevice == false) {
                  if (frame.ComChannel == ComChannel.PROCESS) {
                    odLength = 0;
                    if (frame.AccessType == AccessType.ACCESS_READ) {
                      pdOutLength = 0;
                      pdInLength = odLenOperate;
                    } else {
                      pdOutLength = odLenOperate;
                      pdInLength = 0;
                    }
                  } else {
                    odLength = odLenOperate;
                    pdOutLength = 0;
                    pdInLength = 0;
                  }
                } else {
                  if (frame.ComChannel == ComChannel.PROCESS) {
                    odLength = 0;
                    if (frame.AccessType == AccessType.ACCESS_READ) {
                      pdOutLength = 0;
                      pdInLength = 2;
                    } else {
                      pdOutLength = 2;
                      pdInLength = 0;
                    }
                  } else {
                    odLength = 2;
                    pdOutLength = 0;
                    pdInLength = 0;
                  }
                }
              }
            } else if (frame.MSequenceType == MSequenceType.TYPE_2) {
              if (operateState == OperateState.OPERATE) {
                odLength = odLenOperate;
                pdOutLength = pdOutLen;
                pdInLength = pdInLen;
              } else if (operateState == OperateState.PRE_OPERATE) {
                odLength = odLenPreoperate;
                pdOutLength = pdOutLen;
                pdInLength = pdInLen;
              } else if (operateState == OperateState.WAKEUP || operateState == OperateState.UNKNOWN) {
                pdOutLength = 0;
                pdInLength = 0;
                odLength = 1;
              }
            }

            // Data ending at CKT: only a read with no PD out has its whole master part, so only
            // then is the master checksum computed.
            if (isLastByte) {
              if ((pdOutLength == 0) && (frame.AccessType == AccessType.ACCESS_READ)) {
                frame.MasterChecksumCalculated = calcChecksum(frame.RawBytes, 0, i, true);
              } else {
                frame.ParsingErrorMasterPart = true;
              }
              frame.ParsingErrorDevicePart = true;
              addToList = true;
              state = ParseState.MC;
            } else {
              // Without PD out the master part ends at CKT, except for OD writes whose checksum is
              // taken in OD_WRITE; passing i or i + 1 is equivalent because master mode skips
              // index 1.
              if (pdOutLength > 0) {
                state = ParseState.PD_OUT;
              } else if (odLength > 0) {
                if (frame.AccessType == AccessType.ACCESS_READ) {
                  frame.MasterChecksumCalculated = calcChecksum(frame.RawBytes, 0, i, true);
                  state = ParseState.OD_READ;
                } else {
                  state = ParseState.OD_WRITE;
                }
              } else if (pdInLength > 0) {
                frame.MasterChecksumCalculated = calcChecksum(frame.RawBytes, 0, i + 1, true);
                state = ParseState.PD_IN;
              } else {
                // No PD and no OD: the device part is the CKS alone.
                frame.MasterChecksumCalculated = calcChecksum(frame.RawBytes, 0, i + 1, true);
                state = ParseState.CKS;
              }
            }
            break;
          case ParseState.OD_READ:
            if (isLastByte) {
              frame.OnRequestDataLen = (uint)odLenCounter;
              frame.ParsingErrorDevicePart = true;
              addToList = true;
              state = ParseState.MC;
            } else {
              // The OD buffer holds 32 bytes; a longer OD length flags the device part and closes
              // the frame.
              if (odLenCounter < frame.OnRequestData.Length) {
                frame.OnRequestData[odLenCounter] = data;
              } else {
                frame.ParsingErrorDevicePart = true;
                addToList = true;
                break;                // BREAK outside if
              }
              odLenCounter++;

              if (odLenCounter >= odLength) {
                frame.OnRequestDataLen = (uint)odLength;
                if (pdInLength > 0) {
                  state = ParseState.PD_IN;
                } else {
                  state = ParseState.CKS;
                }
              }
            }
            break;
          case ParseState.OD_WRITE:
            if (odLenCounter < frame.OnRequestData.Length) {
              frame.OnRequestData[odLenCounter] = data;
            } else {
              frame.ParsingErrorMasterPart = true;
              frame.ParsingErrorDevicePart = true;
              addToList = true;
              break;                // BREAK outside if
            }
            odLenCounter++;
            // Capture ended inside or right after the master's OD: a complete OD still yields a
            // master checksum, but with no CKS the device part is flagged.
            if (isLastByte) {
              frame.OnRequestDataLen = (uint)odLenCounter;
              if (odLenCounter >= odLength) {
                frame.MasterChecksumCalculated = calcChecksum(frame.RawBytes, 0, i + 1, true);
                frame.ParsingErrorDevicePart = true;
              } else {
                frame.ParsingErrorMasterPart = true;
                frame.ParsingErrorDevicePart = true;
              }
              addToList = true;
              state = ParseState.MC;
            } else {
              if (odLenCounter >= odLength) {
                frame.OnRequestDataLen = (uint)odLength;
                frame.MasterChecksumCalculated = calcChecksum(frame.RawBytes, 0, i + 1, true);
                if (pdInLength > 0) {
                  state = ParseState.PD_IN;
                } else {
                  state = ParseState.CKS;
                }
              }
            }
            break;
          case ParseState.PD_OUT:
            if (pdOutLenCounter < frame.ProcessDataOut.Length) {
              frame.ProcessDataOut[pdOutLenCounter] = data;
            } else {
              frame.ParsingErrorMasterPart = true;
              frame.ParsingErrorDevicePart = true;
              addToList = true;
              break;                // BREAK outside if
            }
            pdOutLenCounter++;

            if (isLastByte) {
              frame.ProcessDataOutLen = (uint)pdOutLenCounter;
              if ((pdOutLenCounter >= pdOutLength) && (frame.AccessType == AccessType.ACCESS_READ)) {
                frame.MasterChecksumCalculated = calcChecksum(frame.RawBytes, 0, i + 1, true);
                frame.ParsingErrorDevicePart = true;
              } else {
                frame.ParsingErrorMasterPart = true;
                frame.ParsingErrorDevicePart = true;
              }
              addToList = true;
              state = ParseState.MC;
            } else {
              // After PD out a read continues with device OD, a write with master OD if any;
              // otherwise the master part ends here and CKS follows.
              if (pdOutLenCounter >= pdOutLength) {
                frame.ProcessDataOutLen = (uint)pdOutLength;
                if (frame.AccessType == AccessType.ACCESS_READ) {
                  frame.MasterChecksumCalculated = calcChecksum(frame.RawBytes, 0, i + 1, true);
                  state = ParseState.OD_READ;
                } else if (odLength > 0) {
                  state = ParseState.OD_WRITE;
                } else {
                  frame.MasterChecksumCalculated = calcChecksum(frame.RawBytes, 0, i + 1, true);
                  state = ParseState.CKS;
                }
              }
            }
            break;
          case ParseState.PD_IN:
            if (pdInLenCounter < frame.ProcessDataIn.Length) {
              frame.ProcessDataIn[pdInLenCounter] = data;
            } else {
              frame.ParsingErrorDevicePart = true;
              addToList = true;
              break;                // BREAK outside if
            }
            pdInLenCounter++;

            if (isLastByte) {
              frame.ProcessDataInLen = (uint)pdInLenCounter;
              frame.ParsingErrorDevicePart = true;
              addToList = true;
              state = ParseState.MC;
            } else {
              if (pdInLenCounter >= pdInLength) {
                frame.ProcessDataInLen = (uint)pdInLength;
                state = ParseState.CKS;
              }
            }
            break;
          case ParseState.CKS:
            frame.DeviceChecksum = (uint)(data & 0b00111111);
            // The device part starts after MC, CKT, PD out and, on writes, the OD. Example: a type
            // 2 write with 2 PD out, 2 OD and 3 PD in bytes puts CKS at index 9; start is 6 and
            // length 4.
            var checksumStart = 0;
            checksumStart += 2;
            checksumStart += pdOutLength;
            if (frame.AccessType == AccessType.ACCESS_WRITE) {
              checksumStart += odLength;
            }
            frame.DeviceChecksumCalculated = calcChecksum(frame.RawBytes, checksumStart, i + 1 - checksumStart, false);
            // CKS: bit 7 is the event flag, bit 6 marks PD invalid, the low six bits hold the
            // device checksum.
            if (((data & 0b10000000) >> 7) != 0) {
              frame.EventFlag = Ellenex.IolinkAnalyzer.EventFlag.SET;
            } else {
              frame.EventFlag = Ellenex.IolinkAnalyzer.EventFlag.NONE;
            }
            if (((data & 0b01000000) >> 6) != 0) {
              frame.PDValid = PDValid.INVALID;
            } else {
              frame.PDValid = PDValid.VALID;
            }
            addToList = true;

            state = ParseState.MC;
            break;
        }

        // Operate state and Id are stamped only on completion, then the loop exits.
        if (addToList) {
          frame.OperateState = operateState;
          frame.Id = frameId++;
          break;
        }
      }

      return (frame);
    }

    /// <summary>
    /// Starts from a fixed seed and XORs the range: the master skips CKT at start + 1 and folds in
    /// only its top two bits; the device skips the last byte (CKS) and folds in its top two bits,
    /// covering the event and PD-valid bits but not the checksum field.
    /// </summary>
    private static uint calcChecksum(byte[] bytes, int start, int len, bool master) {
      uint cks, tmp;
      // start + len - 1 is the last index read; a range past the end yields 0.
      if ((start - 1L + len) >= bytes.Length) {
        return (0);
      }

      if (master) {
        tmp = (uint)((bytes[start + 1]) & 0b11000000);
      } else {
        tmp = (uint)((bytes[start + len - 1]) & (0b11000000));
      }

      cks = 0x52;

      if (master) {
        for (var i = start; i < (start + len); i++) {
          if (i == (start + 1)) continue;
          cks ^= bytes[i];
        }
      } else {
        for (var i = start; i < (start + len - 1); i++) {
          cks ^= bytes[i];
        }
      }
      cks ^= tmp;

      // Compresses the 8-bit XOR to 6 bits: bits 0-3 are XORs of adjacent bit pairs, bit 4 the
      // parity of even bits, bit 5 of odd bits. Example: cks 0x01 gives bits 0 and 4 set, so 0x11.
      uint crc = 0x00;
      crc += ((cks & 0x01) ^ ((cks >> 1) & 0x01));
      crc += (((((cks >> 2) ^ (cks >> 3))) & 0x01) << 1);
      crc += (((((cks >> 4) ^ (cks >> 5))) & 0x01) << 2);
      crc += (((((cks >> 6) ^ (cks >> 7))) & 0x01) << 3);
      crc += ((((cks ^ (cks >> 2) ^ (cks >> 4) ^ (cks >> 6))) & 0x01) << 4);
      crc += ((((cks >> 1) ^ (cks >> 3) ^ (cks >> 5) ^ (cks >> 7))) & 0x01) << 5;
      return ((byte)crc);
    }
  }
}
