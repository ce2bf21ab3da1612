/*
 * Turns one captured IO-Link transfer into a short interpretation string using the IODD string
 * serializer. Events get their hex code and IODD name, and index or subindex reads and writes get
 * decoded values. Any other transfer type, and any exception thrown while decoding, yields an
 * empty string.
 */
using Ellenex.IolinkAnalyzer;
using System;
using System.Linq;

namespace Ellenex.Iodd
{
    class TransferInterpreter
    {
        public static string GetInterpretationText(IolinkTransfer transfer, IoddStringSerializer iodd)
        {
            try
            {
                
                if(transfer.Event != null)
                {
                    string interpretation;
                    // Confirmations get no text. Other events show ' 0x' plus the code text,
                    // followed by ': name' only when the IODD knows the event.
                    if (transfer.Event.IsConfirmation)
                    {
                        interpretation = "";
                    }else
                    {
                        interpretation = " 0x" + transfer.Event.EventCodeText;
                        string name = iodd.GetEventName(transfer.Event.EventCode);
                        if (!String.IsNullOrEmpty(name))
                        {
                            interpretation += ": " + name;
                        }
                    }
                    return interpretation;
                }
                else if(transfer.Type == IolinkTransfer.TransferType.READ_SUBINDEX  || transfer.Type == IolinkTransfer.TransferType.WRITE_SUBINDEX)
                {
                    return iodd.GetSubIndexHumanReadable(transfer.Payload, transfer.Index, (int)transfer.Subindex);
                }
                else if(transfer.Type == IolinkTransfer.TransferType.WRITE_INDEX | transfer.Type == IolinkTransfer.TransferType.READ_INDEX)
                {
                    return iodd.GetIndexHumanReadable(transfer.Payload, transfer.Index);
                }
                else
                {
                    return "";
                }
            }catch(Exception)
            {
                // Decoding errors surface here, for example data[0] on an empty payload at
                // direct-parameter subindex 1.
                return "";
            }
        }
    }
}
