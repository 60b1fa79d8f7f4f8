/*
 * Declares a stdcall callback signature taking two pointers and returning an int.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OutlookAddin42010
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int DeviceCallback(IntPtr pvParam, IntPtr pDevice);
}
