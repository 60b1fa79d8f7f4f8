using System;
using System.Runtime.InteropServices;

namespace OutlookAddin42010
{
    /// <summary>
    /// Native calls: Winsock, Windows' Bluetooth device picker and the Bluetooth stack's library.
    /// </summary>
    public class BtUtil
    {
        /// <summary>
        /// The tray process's window is registered under this GUID.
        /// </summary>
        public const string BTTRAY_GUID = "{D932286A-D771-4A91-8B4A-E597592E1048}";

        [DllImport("ws2_32.dll")]
        public static extern int WSAStartup(UInt16 wVersionRequested, IntPtr lpWSAData);

        [DllImport("ws2_32.dll")]
        public static extern int WSACleanup();

        /// <summary>
        /// Takes a BLUETOOTH_SELECT_DEVICE_PARAMS. Returns zero when the user cancels or it fails.
        /// </summary>
        [DllImport("bthprops.cpl")]
        public static extern int BluetoothSelectDevices(IntPtr pbtsdp);

        [DllImport("bthprops.cpl")]
        public static extern int BluetoothSelectDevicesFree(IntPtr pbtsdp);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        /// <summary>
        /// 0 sends through the tray, any other value through PublishBusinessCard.
        /// </summary>
        [DllImport("BtStack.dll")]
        public static extern uint GetPublishBCWay2();

        /// <summary>
        /// Takes a PublishBusinessCardStruct.
        /// </summary>
        [DllImport("BtStack.dll")]
        public static extern void PublishBusinessCard(IntPtr p);

        public static UInt16 MakeWord(byte low, byte high)
        {
            return (UInt16)(low | (high << 8));
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PublishBusinessCardStruct
    {
        public UInt32 dwCount;
        /// <summary>
        /// dwCount pointers to ANSI entry IDs.
        /// </summary>
        public IntPtr entryIds;
    }

    /// <summary>
    /// Winsock's WSADATA in a 32-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class WSADATA
    {
        public UInt16 wVersion;
        public UInt16 wHighVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szDescription;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szSystemStatus;
        public UInt16 iMaxSockets;
        public UInt16 iMaxUdpDg;
        public IntPtr lpVendorInfo;
    }

    /// <summary>
    /// Winsock's WSADATA in a 64-bit process, where the strings come last.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class WSADATA64
    {
        public UInt16 wVersion;
        public UInt16 wHighVersion;
        public UInt16 iMaxSockets;
        public UInt16 iMaxUdpDg;
        public IntPtr lpVendorInfo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string szDescription;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szSystemStatus;
    }

    /// <summary>
    /// A device address, most significant byte first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BD_ADDR
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] addr;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BLUETOOTH_COD_PAIRS
    {
        public UInt32 ulCODMask;
        public string pcszDescription;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class BLUETOOTH_SELECT_DEVICE_PARAMS
    {
        public UInt32 dwSize;
        public UInt32 cNumOfClasses;
        public IntPtr prgClassOfDevices;
        // Wide on Windows, as the picker reads it. Mono would not copy an LPWStr here, and
        // StructureToPtr(..., true) would then free memory it does not own.
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszInfo;
        public IntPtr hwndParent;
        public int fForceAuthentication;
        public int fShowAuthenticated;
        public int fShowRemembered;
        public int fShowUnknown;
        public int fAddNewDeviceWizard;
        public int fSkipServicesPage;
        public DeviceCallback pfnDeviceCallback;
        public IntPtr pvParam;
        public UInt32 cNumDevices;
        /// <summary>
        /// cNumDevices BLUETOOTH_DEVICE_INFO, given by BluetoothSelectDevices.
        /// </summary>
        public IntPtr pDevices;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class BLUETOOTH_DEVICE_INFO
    {
        public UInt32 dwSize;
        // BLUETOOTH_ADDRESS is a 64-bit value, so it starts on an 8-byte boundary.
        private UInt32 addressAlignment;
        /// <summary>
        /// The bytes of BLUETOOTH_ADDRESS, least significant first; the last two are unused.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Address;
        public UInt32 ulClassofDevice;
        public int fConnected;
        public int fRemembered;
        public int fAuthenticated;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public UInt16[] stLastSeen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public UInt16[] stLastUsed;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
        public string szName;
    }

    /// <summary>
    /// One contact for the tray: its entry ID and the device to send it to. Flat, with no pointer,
    /// because it is copied to another process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ExportInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string id;
        public BD_ADDR addr;
    }
}
