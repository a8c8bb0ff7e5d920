/*
 * Answers whether the machine is a laptop and whether it is running on battery. Laptop dispatches
 * on Platform.OSType to a per-OS class. The Windows class reads GetSystemPowerStatus on every
 * query. The macOS class lists IOKit power sources and checks each source's "Is Charging" entry.
 * The Linux class always reports false.
 */
using System;
using System.Runtime.InteropServices;
using Core.CoreOS.System;

namespace Core.CoreOS.System
{
    public static class Laptop
    {
        public static bool IsRunningOnLaptop
        {
            get
            {
                switch (CoreOS.System.Platform.OSType)
                {
                    case CoreOS.System.Platform.macOS:
                        return MacOSLaptop.IsRunningOnLaptop;
                    case CoreOS.System.Platform.Windows:
                        return WindowsLaptop.IsRunningOnLaptop;
                    case CoreOS.System.Platform.Linux:
                        return LinuxLaptop.IsRunningOnLaptop;
                }

                // Reached only for an OSType outside the three platform constants.
                return false;
            }
        }

        public static bool IsRunningOnBattery
        {
            get
            {
                switch (CoreOS.System.Platform.OSType)
                {
                    case CoreOS.System.Platform.macOS:
                        return MacOSLaptop.IsRunningOnBattery;
                    case CoreOS.System.Platform.Windows:
                        return WindowsLaptop.IsRunningOnBattery;
                    case CoreOS.System.Platform.Linux:
                        return LinuxLaptop.IsRunningOnBattery;
                }

                return false;
            }
        }
    }

    public static class LinuxLaptop
    {
        /// <summary>
        /// Nothing in this class assigns it, so both Linux properties report false.
        /// </summary>
        private static bool _isLaptop = false;
        
        public static bool IsRunningOnLaptop
        {
            get
            {
                return _isLaptop;
            }
        }
        
        public static bool IsRunningOnBattery
        {
            get
            {
                return false;
            }
        }
    }
    
    public static class WindowsLaptop
    {
        /// <summary>
        /// Only updated by CheckPowerStatus, which both properties call before reading it.
        /// </summary>
        private static bool _isLaptop = false;
        
        public static bool IsRunningOnLaptop
        {
            get
            {
                CheckPowerStatus();
                return _isLaptop;
            }
        }
        
        public static bool IsRunningOnBattery
        {
            get
            {
                var status = CheckPowerStatus();

                // Only Offline (0) counts as battery; Unknown (255) and Online both give false.
                return (status.ACLineStatus == ACLineStatus.Offline);
            }
        }

        /// <summary>
        /// Byte values mirror the native AC line status field.
        /// </summary>
        public enum ACLineStatus : byte
        {
            Offline = 0,
            Online = 1,
            Unknown = 255
        }

        /// <summary>
        /// Bit flags; Unknown (255) has every bit set, including NoSystemBattery.
        /// </summary>
        [Flags]
        public enum BatteryFlag : byte
        {
            High = 1,
            Low = 2,
            Critical = 4,
            Charging = 8,
            NoSystemBattery = 128,
            Unknown = 255
        }

        /// <summary>
        /// Passed as a class with In and Out so the native call fills these fields in place; their
        /// order and sizes follow the native struct: four bytes, then two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SystemPowerStatus
        {
            public ACLineStatus ACLineStatus;

            public BatteryFlag BatteryFlag;

            public byte BatteryLifePercent;

            public byte Reserved1;

            public int BatteryLifeTime;

            public int BatteryFullLifeTime;
        }

        [DllImport("Kernel32")]
        public static extern bool GetSystemPowerStatus([In, Out]SystemPowerStatus sps);
        
		/// <summary>
		/// Every call queries Windows again and refreshes _isLaptop as a side effect.
		/// </summary>
		private static SystemPowerStatus CheckPowerStatus()
		{
			SystemPowerStatus status = new SystemPowerStatus();
			GetSystemPowerStatus(status);

            // A laptop is any machine whose battery flags lack bit 128: Charging (8) & 128 is 0,
            // giving true, while Unknown (255) & 128 is 128, giving false.
            _isLaptop = (status.BatteryFlag & BatteryFlag.NoSystemBattery) != BatteryFlag.NoSystemBattery;
			return status;
        }
        
        public enum RawInputDeviceType
        {
            MOUSE = 0,
            KEYBOARD = 1,
            HID = 2
        }

        /// <summary>
        /// Fields follow the order of the native raw input device list entry.
        /// </summary>
        public struct RAWINPUTDEVICELIST
        {
            public IntPtr hDevice;
            public RawInputDeviceType Type;
        }
        
        /// <summary>
        /// Field order mirrors the native touch input record, so the private fields only reserve
        /// their slots.
        /// </summary>
        internal struct NativeTouchInput
        {
            public enum eTouchEvent
            {
                MOVE = 0x0001,
                DOWN = 0x0002,
                UP = 0x0004,
                INRANGE = 0x0008,
                PRIMARY = 0x0010,
                NOCOALESCE = 0x0020,
                PALM = 0x0080
            }

            public const int FlagTouchDown = 1;
            public const int FlagTouchMove = 2;
            /// <summary>
            /// Equals 3, matching a contact that went down, moved, or both.
            /// </summary>
            public const int FlagTouchDownOrMoved = FlagTouchDown | FlagTouchMove;

            public readonly int X;
            public readonly int Y;
            private readonly IntPtr sourcePointer;
            public readonly int Id;
            public readonly int Flags;
            private readonly int mask;
            private readonly int timeStamp;
            private readonly IntPtr extraInfo;
            private readonly int contactX;
            private readonly int contactY;
            
            /// <summary>
            /// The assignment to default zeroes every field, which a struct constructor needs
            /// before it returns, and then sets the four public values.
            /// </summary>
            public NativeTouchInput(int flags, int id, int x, int y)
            {
                this = default(NativeTouchInput);
                this.Flags = flags;
                this.Id = id;
                this.X = x;
                this.Y = y;
            }
        }
    }
    
    public static class MacOSLaptop
    {
        /// <summary>
        /// Only CheckLaptopMode sets this; both properties run it before reading the flag.
        /// </summary>
        private static bool _isLaptop = false;
        
        public static bool IsRunningOnLaptop
        {
            get
            {
                CheckLaptopMode();
                return _isLaptop;
            }
        }

        public static bool IsRunningOnBattery
        {
            get
            {
                return !CheckBatteryCharging();
            }
        }

        /// <summary>
        /// Counts as a laptop when IOKit lists at least one power source; _isLaptop is reset first
        /// so a failed query reports false.
        /// </summary>
        private static void CheckLaptopMode()
        {
            _isLaptop = false;
            IntPtr blob = IOPSCopyPowerSourcesInfo();
            if (blob != IntPtr.Zero)
            {
                IntPtr sources = IOPSCopyPowerSourcesList(blob);
                if (sources != IntPtr.Zero)
                {
                    _isLaptop = ( CFArrayGetCount(sources) > 0 ? true : false);
                    CFRelease(sources);
                }                
            }            
        }
        
        /// <summary>
        /// Returns true on non-laptops, so IsRunningOnBattery is false there. Otherwise it is true
        /// if any source reports "Is Charging", so a battery that is present but not charging reads
        /// as on battery.
        /// </summary>
        private static bool CheckBatteryCharging()
        {
            CheckLaptopMode();
            if (!_isLaptop)
            {
                return true;
            }

            bool ChargeState = false;
            IntPtr blob = IOPSCopyPowerSourcesInfo();
            if (blob != IntPtr.Zero)
            {
                IntPtr sources = IOPSCopyPowerSourcesList(blob);
                if (sources != IntPtr.Zero)
                {
                    int length = CFArrayGetCount(sources);

                    for (int i = 0; i < length; i++)
                    {
                        IntPtr battery = CFArrayGetValueAtIndex(sources, i);
                        // The description dictionary follows the CoreFoundation Get rule, so it is
                        // not owned here and is not released.
                        IntPtr value = IOPSGetPowerSourceDescription(blob, battery);

                        if (value != IntPtr.Zero)
                        {
                            // The key is created for each source and released after the lookup;
                            // the count is 11 UTF-16 code units.
                            IntPtr cf = CFStringCreateWithCharacters(IntPtr.Zero, "Is Charging", "Is Charging".Length);

                            if (Core.CoreOS.System.MacOS.Cocoa.CFBooleanGetValue(CFDictionaryGetValue(value, cf)))
                            {
                                ChargeState = true;
                            }

                            CFRelease(cf);
                        }
                    }
                }       
            }
            

            return ChargeState;
        }

#region macOS Functions

        [DllImport("System/Library/Frameworks/AppKit.framework/AppKit")]
        public extern static void NSBeep();

		[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
		private static extern IntPtr IOPSCopyPowerSourcesInfo();

		[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
		private static extern IntPtr IOPSCopyPowerSourcesList(IntPtr blob);

		[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
		private static extern IntPtr IOPSGetPowerSourceDescription(IntPtr blob, IntPtr ps);


		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		private static extern void CFRelease(IntPtr cf);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		private static extern int CFArrayGetCount(IntPtr cf);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		private static extern IntPtr CFArrayGetValueAtIndex(IntPtr cf, int index);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		private static extern IntPtr CFDictionaryGetValue(IntPtr theDict, IntPtr key);

		/// <summary>
		/// CharSet.Unicode passes the string as UTF-16, which CFStringCreateWithCharacters expects.
		/// </summary>
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CharSet = CharSet.Unicode)]
		private static extern IntPtr CFStringCreateWithCharacters(IntPtr allocator, string str, int count);
        #endregion
    }
}
