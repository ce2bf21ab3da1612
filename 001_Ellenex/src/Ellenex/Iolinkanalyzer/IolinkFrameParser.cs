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
    /// Parses only the first frame of the capture; the loop stops once a frame is complete or a
    /// truncation is recorded.
    /// </summary>
    public static Frame ParseRawFrame(IolinkRawFrame rawFrame, OperateState operateState, int odLenPreoperate,
      int odLenOperate, int pdInLen, int pdOutLen, bool isLegacyDevice) {
      ParseState state = ParseState.MC;
      Frame master = new Frame();
      int pdInLength = 0;
      int pdOutLength = 0;
      int odLength = 0;
      int pdInLenCounter = 0, pdOutLenCounter = 0, odLenCounter = 0;
      int frameId = 0;

      // States run MC, CKT, then PD out, OD, PD in, CKS, skipping any part whose length is zero.
      for (int i = 0; i < rawFrame.RawData.Length; i++) {
        byte data = rawFrame.RawData[i];
        var addToList = false;
        var isLastByte = (i >= rawFrame.RawData.Length - 1);

        switch (state) {
          case ParseState.MC:
            master = new Frame();
            master.RawFrame = rawFrame;
            // Every frame keeps the whole capture, so checksum offsets index from the start of the
            // capture.
            master.RawBytes = new byte[rawFrame.RawData.Length];
            master.RawDataLen = (uint)rawFrame.RawData.Length;
            Array.Copy(rawFrame.RawData, master.RawBytes, rawFrame.RawData.Length);
            if ((data & 0b10000000) != 0) {
              master.AccessType = AccessType.ACCESS_READ;
            } else {
              master.AccessType = AccessType.ACCESS_WRITE;
            }
            switch ((data & 0b01100000) >> 5) {
              case 0: master.ComChannel = ComChannel.PROCESS; break;
              case 1: master.ComChannel = ComChannel.PAGE; break;
              case 2: master.ComChannel = ComChannel.DIAGNOSIS; break;
              case 3: master.ComChannel = ComChannel.ISDU; break;
              default: master.ComChannel = ComChannel.ILLEGAL; break;
            }
            master.Address = data & 0x1F;

            // A capture ending after MC has no checksum byte, so both parts are flagged.
            if (isLastByte) {
              master.ParsingErrorMasterPart = true;
              master.ParsingErrorDevicePart = true;
              addToList = true;
            } else {
              state = ParseState.CKT;
            }
            break;
          case ParseState.CKT:
            switch ((data & 0b11000000) >> 6) {
              case 0: master.MSequenceType = MSequenceType.TYPE_0; break;
              case 1: master.MSequenceType = MSequenceType.TYPE_1; break;
              case 2: master.MSequenceType = MSequenceType.TYPE_2; break;
              default: master.MSequenceType = MSequenceType.TYPE_RESERVED; break;
            }
            // Lower 6 bits of CKT are the master checksum; the top 2 carry the M-sequence type.
            master.MasterChecksum = (uint)(data & 0b00111111);

            odLenCounter = 0;
            pdOutLenCounter = 0;
            pdInLenCounter = 0;

            if (master.MSequenceType == MSequenceType.TYPE_0) {
              pdOutLength = 0;
              pdInLength = 0;
              odLength = 1;
            } else if (master.MSequenceType == MSequenceType.TYPE_1) {
              // In Type 1 with unknown state all lengths stay 0, so the next byte is the CKS.
              if (operateState == OperateState.UNKNOWN) {
                // Nothing to send or receive
              } else if (operateState == OperateState.PRE_OPERATE) {
                odLength = odLenPreoperate;
                pdOutLength = 0;
                pdInLength = 0;
              } else if (operateState == OperateState.OPERATE) {
                // Legacy devices use a fixed 2-byte payload instead of odLenOperate.
                if (isLegacyDevice == false) {
                  if (master.ComChannel == ComChannel.PROCESS) {
                    odLength = 0;
                    if (master.AccessType == AccessType.ACCESS_READ) {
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
                  if (master.ComChannel == ComChannel.PROCESS) {
                    odLength = 0;
                    if (master.AccessType == AccessType.ACCESS_READ) {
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
            } else if (master.MSequenceType == MSequenceType.TYPE_2) {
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

            if (isLastByte) {
              if ((pdOutLength == 0) && (master.AccessType == AccessType.ACCESS_READ)) {
                // A read with no PD out ends the master part at CKT, so its checksum can still be
                // checked; anything else is incomplete.
                master.MasterChecksumCalculated = calcChecksum(master.RawBytes, 0, i, true);
              } else {
                master.ParsingErrorMasterPart = true;
              }
              master.ParsingErrorDevicePart = true;
              addToList = true;
              state = ParseState.MC;
            } else {
              if (pdOutLength > 0) {
                state = ParseState.PD_OUT;
              } else if (odLength > 0) {
                if (master.AccessType == AccessType.ACCESS_READ) {
                  // For a read without PD out the master part is MC and CKT only, length i = 1.
                  master.MasterChecksumCalculated = calcChecksum(master.RawBytes, 0, i, true);
                  state = ParseState.OD_READ;
                } else {
                  state = ParseState.OD_WRITE;
                }
              } else if (pdInLength > 0) {
                // MC and CKT included: length is i + 1.
                master.MasterChecksumCalculated = calcChecksum(master.RawBytes, 0, i + 1, true);
                state = ParseState.PD_IN;
              } else {
                // No PD and no OD: the device part is the CKS alone.
                master.MasterChecksumCalculated = calcChecksum(master.RawBytes, 0, i + 1, true);
                state = ParseState.CKS;
              }
            }
            break;
          case ParseState.OD_READ:
            if (isLastByte) {
              master.OnRequestDataLen = (uint)odLenCounter;
              master.ParsingErrorDevicePart = true;
              addToList = true;
              state = ParseState.MC;
            } else {
              if (odLenCounter < master.OnRequestData.Length) {
                master.OnRequestData[odLenCounter] = data;
              } else {
                master.ParsingErrorDevicePart = true;
                addToList = true;
                // Leaves only the switch; addToList then ends the loop.
                break;                // BREAK outside if
              }
              odLenCounter++;

              // Byte count reached: any remaining bytes belong to PD in or the device checksum.
              if (odLenCounter >= odLength) {
                master.OnRequestDataLen = (uint)odLength;
                if (pdInLength > 0) {
                  state = ParseState.PD_IN;
                } else {
                  state = ParseState.CKS;
                }
              }
            }
            break;
          case ParseState.OD_WRITE:
            if (odLenCounter < master.OnRequestData.Length) {
              master.OnRequestData[odLenCounter] = data;
            } else {
              master.ParsingErrorMasterPart = true;
              master.ParsingErrorDevicePart = true;
              addToList = true;
              break;                // BREAK outside if
            }
            odLenCounter++;
            if (isLastByte) {
              master.OnRequestDataLen = (uint)odLenCounter;
              // Master part is complete but the capture ended before the device reply.
              if (odLenCounter >= odLength) {
                master.MasterChecksumCalculated = calcChecksum(master.RawBytes, 0, i + 1, true);
                master.ParsingErrorDevicePart = true;
              } else {
                master.ParsingErrorMasterPart = true;
                master.ParsingErrorDevicePart = true;
              }
              addToList = true;
              state = ParseState.MC;
            } else {
              if (odLenCounter >= odLength) {
                master.OnRequestDataLen = (uint)odLength;
                master.MasterChecksumCalculated = calcChecksum(master.RawBytes, 0, i + 1, true);
                if (pdInLength > 0) {
                  state = ParseState.PD_IN;
                } else {
                  state = ParseState.CKS;
                }
              }
            }
            break;
          case ParseState.PD_OUT:
            if (pdOutLenCounter < master.ProcessDataOut.Length) {
              master.ProcessDataOut[pdOutLenCounter] = data;
            } else {
              master.ParsingErrorMasterPart = true;
              master.ParsingErrorDevicePart = true;
              addToList = true;
              break;                // BREAK outside if
            }
            pdOutLenCounter++;

            if (isLastByte) {
              master.ProcessDataOutLen = (uint)pdOutLenCounter;
              if ((pdOutLenCounter >= pdOutLength) && (master.AccessType == AccessType.ACCESS_READ)) {
                master.MasterChecksumCalculated = calcChecksum(master.RawBytes, 0, i + 1, true);
                master.ParsingErrorDevicePart = true;
              } else {
                master.ParsingErrorMasterPart = true;
                master.ParsingErrorDevicePart = true;
              }
              addToList = true;
              state = ParseState.MC;
            } else {
              if (pdOutLenCounter >= pdOutLength) {
                master.ProcessDataOutLen = (uint)pdOutLength;
                // On a read the OD comes from the device, so the master checksum closes after PD
                // out.
                if (master.AccessType == AccessType.ACCESS_READ) {
                  master.MasterChecksumCalculated = calcChecksum(master.RawBytes, 0, i + 1, true);
                  state = ParseState.OD_READ;
                } else if (odLength > 0) {
                  state = ParseState.OD_WRITE;
                } else {
                  master.MasterChecksumCalculated = calcChecksum(master.RawBytes, 0, i + 1, true);
                  state = ParseState.CKS;
                }
              }
            }
            break;
          case ParseState.PD_IN:
            if (pdInLenCounter < master.ProcessDataIn.Length) {
              master.ProcessDataIn[pdInLenCounter] = data;
            } else {
              master.ParsingErrorDevicePart = true;
              addToList = true;
              break;                // BREAK outside if
            }
            pdInLenCounter++;

            if (isLastByte) {
              master.ProcessDataInLen = (uint)pdInLenCounter;
              master.ParsingErrorDevicePart = true;
              addToList = true;
              state = ParseState.MC;
            } else {
              if (pdInLenCounter >= pdInLength) {
                master.ProcessDataInLen = (uint)pdInLength;
                state = ParseState.CKS;
              }
            }
            break;
          case ParseState.CKS:
            master.DeviceChecksum = (uint)(data & 0b00111111);
            // Device part starts after MC and CKT, plus PD out, plus OD when the master wrote it;
            // e.g. a write with 2 PD out and 1 OD starts at 5.
            var checksumStart = 0;
            checksumStart += 2;
            checksumStart += pdOutLength;
            if (master.AccessType == AccessType.ACCESS_WRITE) {
              checksumStart += odLength;
            }
            // Covers from checksumStart through this CKS byte inclusive.
            master.DeviceChecksumCalculated = calcChecksum(master.RawBytes, checksumStart, i + 1 - checksumStart, false);
            if (((data & 0b10000000) >> 7) != 0) {
              master.EventFlag = Ellenex.IolinkAnalyzer.EventFlag.SET;
            } else {
              master.EventFlag = Ellenex.IolinkAnalyzer.EventFlag.NONE;
            }
            if (((data & 0b01000000) >> 6) != 0) {
              master.PDValid = PDValid.INVALID;
            } else {
              master.PDValid = PDValid.VALID;
            }
            addToList = true;

            state = ParseState.MC;
            break;
        }

        if (addToList) {
          master.OperateState = operateState;
          master.Id = frameId++;
          break;
        }
      }

      return (master);
    }

    /// <summary>
    /// Folds bytes with seed 0x52 into an 8-bit value, then compresses it to 6 bits by pairing
    /// bits; returns 0 when the range runs past the array.
    /// </summary>
    private static uint calcChecksum(byte[] bytes, int start, int len, bool master) {
      uint cks, tmp;
      if ((start - 1L + len) >= bytes.Length) {
        return (0);
      }

      if (master) {
        // The master checksum replaces CKT (start + 1) with its top two bits only, so the received
        // checksum bits are not included.
        tmp = (uint)((bytes[start + 1]) & 0b11000000);
      } else {
        // For the device, the last byte is CKS; only its top two flag bits go into the sum.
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

      uint crc = 0x00;
      // Bits 0-3 are the XOR of each bit pair (0/1, 2/3, 4/5, 6/7); bit 4 the XOR of even bits,
      // bit 5 of odd bits.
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
