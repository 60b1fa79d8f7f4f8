using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OutlookAddin42010
{
    /// <summary>
    /// Calls the Bluetooth tray process with WM_COPYDATA. SendMessage returns only when the tray
    /// has handled the data, so the caller may free it on return.
    /// </summary>
    public class CommApiHelper
    {
        private const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// The copy-data IDs by name, as CommApiInitor registered them.
        /// </summary>
        internal static Dictionary<string, uint> copyDataIds = new Dictionary<string, uint>();

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public UInt32 cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        internal static extern uint RegisterWindowMessage(string lpString);

        /// <summary>
        /// Sends length bytes at data to the tray whose window class is guid, under the copy-data
        /// ID that copyDataName was registered as.
        /// </summary>
        public void CallApiTray(string guid, string copyDataName, IntPtr data, uint length)
        {
            IntPtr hwnd = FindWindow(guid, null);
            if (IntPtr.Zero == hwnd)
            {
                throw new InvalidOperationException("The Bluetooth tray is not running.");
            }
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = (IntPtr)copyDataIds[copyDataName];
            cds.cbData = length;
            cds.lpData = data;
            SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ref cds);
        }
    }

    /// <summary>
    /// Registers the copy-data names that the tray knows, so that both processes agree on their IDs.
    /// </summary>
    public class CommApiInitor
    {
        public CommApiInitor()
        {
            CommApiHelper.copyDataIds["COPYDATA_ID_EXPORT"] = CommApiHelper.RegisterWindowMessage("COPYDATA_ID_EXPORT");
        }
    }
}
