/*
 * Flags: ShareRead | ShareWrite is 3, and Exclusive, being zero, sets no bit.
 */
using System;

namespace HidLibrary
{
    [Flags]
    public enum ShareMode
    {
        Exclusive = 0x0,
        ShareRead = 0x1,
        ShareWrite = 0x2
    }
}
