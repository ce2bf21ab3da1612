using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellenex.IolinkAnalyzer;

namespace Ellenex.IolinkAnalyzer.Tests
{
    /// <summary>
    /// The frames of stubs/standin-frames.txt: SIO, wake-up, PRE_OPERATE and OPERATE (PD in 2, PD
    /// out 1, OD 2), an ISDU read of index 0x10 answered "AB", an appearing event 0x4000 with its
    /// confirmation, and a process data change. Each line: status bits, then the M-sequence.
    /// </summary>
    internal static class CaptureSequence
    {
        public static readonly string FramesFile = Path.Combine(AppContext.BaseDirectory, "standin-frames.txt");

        public static readonly string[] Lines = ReadLines(FramesFile);

        /// <summary>The frame lines of a frames file: blank lines and '#' comments are skipped.</summary>
        public static string[] ReadLines(string file) =>
            File.ReadAllLines(file).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();

        public static IolinkRawFrame Raw(string line, ulong timestamp = 0)
        {
            byte[] bytes = line.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
            return new IolinkRawFrame(new IolinkFrameTimestamp(timestamp), DateTime.MinValue, bytes.Skip(1).ToArray(), bytes[0]);
        }

        public static List<IolinkRawFrame> RawFrames() =>
            Lines.Select((line, i) => Raw(line, 1000UL * (ulong)(i + 1))).ToList();
    }
}
