/*
 * Modifier key bits of a Cocoa event, each a single bit from bit 16 to bit 23.
 */
using System;

namespace Core.CoreOS.System.MacOS
{
    [Flags]
    public enum NSEventModifierMask : UInt32
    {
        AlphaShiftKeyMask = 1 << 16,
        ShiftKeyMask = 1 << 17,
        ControlKeyMask = 1 << 18,
        AlternateKeyMask = 1 << 19,
        CommandKeyMask = 1 << 20,
        NumericPadKeyMask = 1 << 21,
        HelpKeyMask = 1 << 22,
        FunctionKeyMask = 1 << 23,
        /// <summary>
        /// Equals 0xFFFF0000; AND-ing with it keeps the upper 16 bits and clears the low 16.
        /// </summary>
        DeviceIndependentModifierFlagsMask = 4294901760,
    }
}
