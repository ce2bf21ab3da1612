using System;
using System.Collections.Generic;
using System.Linq;
using Ellenex.IolinkAnalyzer;

namespace Ellenex.IolinkAnalyzer.Tests
{
    /// <summary>
    /// A capture from SIO through wake-up, PRE_OPERATE and OPERATE (PD in 2, PD out 1, OD 2), with
    /// an ISDU read of index 0x10 answered "AB" and an appearing event 0x4000 with its confirmation.
    /// Each line: status bits, then the M-sequence with correct checksums.
    /// </summary>
    internal static class CaptureSequence
    {
        public static readonly string[] Lines =
        {
            "40 01",                         // SIO
            "06 A2 00 1E 28",                // wake-up
            "02 A3 11 1B 2B",                // M-sequence capability 0x1B
            "02 A4 33 11 28",                // revision id 0x11
            "02 A5 22 10 39",                // PD in descriptor: 16 bit
            "02 A6 12 08 0F",                // PD out descriptor: 8 bit
            "02 20 36 9A 2D",                // master command PRE_OPERATE
            "02 F0 75 00 00 2D",             // ISDU idle
            "02 20 5E 99 00 2D",             // master command OPERATE
            "02 80 A2 55 00 00 12 34 3A",    // process data
            "02 70 BA 55 93 10 12 34 3A",    // ISDU read request index 0x10
            "02 61 BF 55 83 00 12 34 3A",    // ISDU request checksum
            "02 F0 8A 55 D4 41 12 34 05",    // ISDU read response "A"
            "02 E1 8F 55 42 D7 12 34 05",    // ISDU read response "B", checksum
            "02 80 A2 55 00 00 12 34 92",    // event flag
            "02 C0 BA 55 81 00 12 34 AB",    // status code, type 2
            "02 C1 AB 55 F4 00 12 34 80",    // event qualifier: appears, error, device, application
            "02 C2 9B 55 40 00 12 34 8A",    // event code high
            "02 C3 8A 55 00 00 12 34 92",    // event code low
            "02 40 AB 55 81 00 12 34 3A",    // event confirmation
            "02 80 A2 55 00 00 12 35 2B",    // process data changed
        };

        public static IolinkRawFrame Raw(string line, ulong timestamp = 0)
        {
            byte[] bytes = line.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
            return new IolinkRawFrame(new IolinkFrameTimestamp(timestamp), DateTime.MinValue, bytes.Skip(1).ToArray(), bytes[0]);
        }

        public static List<IolinkRawFrame> RawFrames() =>
            Lines.Select((line, i) => Raw(line, 1000UL * (ulong)(i + 1))).ToList();
    }
}
