/*
 * Supplies an Outlook ribbon extension whose button sends the selected contacts as business cards,
 * either through a native publishing call or over Bluetooth to a tray component identified by
 * BtUtil.BTTRAY_GUID. GetCustomUI loads the ribbon XML from an embedded resource, and the OnGet
 * callbacks decide the button's label, visibility and enabling for the current selection. A click
 * goes to OnPushBusinessCardClick, which asks BtUtil.GetPublishBCWay2 which path to take. DoOpp2
 * hands the contacts' EntryIDs to BtUtil.PublishBusinessCard, while DoOpp starts Winsock, lets the
 * user pick a Bluetooth device, and sends each EntryID with that device's address through the
 * shared CommApiHelper.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;

using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
namespace OutlookAddin42010
{
    /// <summary>
    /// ComVisible so Office can reach the ribbon callbacks on this object through COM.
    /// </summary>
    [ComVisible(true)]
    public class OcmAddIn : Office.IRibbonExtensibility
    {
        /// <summary>
        /// Static, so every OcmAddIn instance shares one helper for calls to the tray component.
        /// </summary>
        private static CommApiHelper commApiHelper = new CommApiHelper();
        /// <summary>
        /// Set by Ribbon_Load from the ribbon interface Office passes in when the ribbon loads.
        /// </summary>
        private Office.IRibbonUI ribbon;
        private Outlook.Application m_OlApplication;
        private CommApiInitor m_apiInitor;

        /// <summary>
        /// Keeps the Outlook application handed in by the host and creates a CommApiInitor along
        /// with this add-in object.
        /// </summary>
        public OcmAddIn(Outlook.Application application)
        {
            m_OlApplication = application;
            m_apiInitor     = new CommApiInitor();
        }

        /// <summary>
        /// Acts only on a non-empty Selection context; any exception from either sending path is
        /// caught here and shown in a message box instead of reaching Office.
        /// </summary>
        public void OnPushBusinessCardClick(Office.IRibbonControl control)
        {
            if (control.Context is Outlook.Selection)
            {
                Outlook.Selection olctl = control.Context as Outlook.Selection;

                if (olctl.Count > 0)
                {
                    try
                    {
                        // A value of 0 selects the Bluetooth path in DoOpp; any other value
                        // selects the native publishing path in DoOpp2.
                        uint way = BtUtil.GetPublishBCWay2();
                        if (0 == way)
                        {
                            DoOpp(olctl);
                        }
                        else
                        {
                            DoOpp2(olctl);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Enabled only when the selection is non-empty and every item is a ContactItem, so one
        /// mail item among contacts disables the button. Outlook selections are 1-based, hence i
        /// runs from 1 to Count.
        /// </summary>
        public bool OnGetEnabled(Office.IRibbonControl control)
        {
            if (control.Context is Outlook.Selection)
            {
                Outlook.Selection olctl = control.Context as Outlook.Selection;

                if (olctl.Count > 0)
                {
                    bool ret = true;
                    for (int i = 1; i <= olctl.Count; ++i)
                    {
                        Outlook.ContactItem item = olctl[i] as Outlook.ContactItem;
                        if (null == item)
                        {
                            ret = false;
                            break;
                        }
                    }
                    if (ret)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the major version as the text before the first dot, so "14.0.7268.5000" gives 14,
        /// and shows the contact menu for 14 and above whatever is selected.
        /// </summary>
        public bool OnGetContactMenuVisible(Office.IRibbonControl control)
        {
            if (control.Context is Outlook.Selection)
            {
                Outlook.Selection olctl = control.Context as Outlook.Selection;
                string version_str = olctl.Application.Version;
                int dot_pos = version_str.IndexOf('.');
                String bigversion = version_str.Substring(0, dot_pos);
                int versioninf = int.Parse(bigversion);
                if (versioninf >= 14)     //greater or equal to outlook 2010
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same label is returned for every control and context.
        /// </summary>
        public string OnGetLabel(Office.IRibbonControl control)
        {
            return "Push Business Card";
        }

        /// <summary>
        /// Unlike OnGetEnabled, one ContactItem in the selection is enough, so a contact plus a
        /// mail item makes the button visible but disabled. Uses the same major-version parse as
        /// OnGetContactMenuVisible and hides the button below 14.
        /// </summary>
        public bool OnGetVisible(Office.IRibbonControl control)
        {
            bool ret = false;
            if (control.Context is Outlook.Selection)
            {
                Outlook.Selection olctl = control.Context as Outlook.Selection;

                string version_str = olctl.Application.Version;
                int dot_pos = version_str.IndexOf('.');
                String bigversion = version_str.Substring(0, dot_pos);
                int versioninf = int.Parse(bigversion);

                if (versioninf < 14)      //less than outlook 2010
                {
                    return false;
                }
                if (olctl.Count > 0)
                {
                    for (int i = 1; i <= olctl.Count; ++i)
                    {
                        Outlook.ContactItem item = olctl[i] as Outlook.ContactItem;
                        if (null != item)
                        {
                            ret = true;
                            break;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Replaces bits 8 to 12 of cod with mask: cod 0x2104 with mask 2 gives (0x2104 &amp;
        /// ~0x1F00) | 0x200 = 0x2204. mask is not limited to five bits, so a value above 0x1F also
        /// sets bits above bit 12.
        /// </summary>
        private void SetCodMajor(ref Int32 cod, Int32 mask)
        {
            cod = (cod & ~0x1F00) | (mask << 8);
        }

        /// <summary>
        /// Builds a PublishBusinessCardStruct whose entryIds points to an unmanaged array of
        /// pointers to ANSI EntryID strings, passes it to BtUtil.PublishBusinessCard, then frees
        /// every buffer; nothing is sent when no selected item is a contact.
        /// </summary>
        private void DoOpp2(Outlook.Selection selection)
        {
            int cnt = selection.Count;
            List<string> ids = new List<string>();

            for (int i = 0; i < cnt; ++i)
            {
                Outlook.ContactItem item = selection[i + 1] as Outlook.ContactItem;
                if (null != item)
                {
                    ids.Add(item.EntryID);
                }
            }
            if (ids.Count > 0)
            {
                PublishBusinessCardStruct p = new PublishBusinessCardStruct();
                p.dwCount = (UInt32)ids.Count;
                // This is the process pointer width, 4 or 8; with three contacts in a 64-bit
                // process the array takes 24 bytes and string i sits at offset i * 8.
                int ptr_size = System.Runtime.InteropServices.Marshal.SizeOf(new System.IntPtr());
                p.entryIds = System.Runtime.InteropServices.Marshal.AllocHGlobal(ptr_size * (int)p.dwCount);
                // Each string pointer is kept so it can be freed after the call.
                List<IntPtr> p_strs = new List<IntPtr>();
                int i;
                IntPtr p_str;
                for (i = 0; i < ids.Count; ++i)
                {
                    p_str = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(ids[i]);
                    System.Runtime.InteropServices.Marshal.WriteIntPtr(p.entryIds + i * ptr_size, p_str);
                    p_strs.Add(p_str);
                }

                IntPtr pp = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(p));
                System.Runtime.InteropServices.Marshal.StructureToPtr(p, pp, true);

                // The strings, the pointer array and the struct are all freed as soon as this
                // returns, so the callee must copy anything it needs to keep.
                BtUtil.PublishBusinessCard(pp);
                for (int n = 0; n < p_strs.Count; ++n) 
				{
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(p_strs[n]);
                }
                System.Runtime.InteropServices.Marshal.FreeHGlobal(p.entryIds);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pp);
            }
        }

        /// <summary>
        /// Starts Winsock 2.2, lets the user pick a Bluetooth device, and sends each selected
        /// contact's EntryID paired with that device's address to the tray component. Every return
        /// after a successful WSAStartup calls WSACleanup first.
        /// </summary>
        private void DoOpp(Outlook.Selection selection)
        {
            IntPtr wsadata_p;
            // WSADATA's field layout differs between 32-bit and 64-bit processes, so the struct is
            // chosen by IntPtr.Size.
            if (IntPtr.Size == 4)
            {
                WSADATA wsadata = new WSADATA();
                wsadata_p = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(wsadata));
                System.Runtime.InteropServices.Marshal.StructureToPtr(wsadata, wsadata_p, false);
                if (BtUtil.WSAStartup(BtUtil.MakeWord(2, 2), wsadata_p) != 0)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(wsadata_p);
                    return;
                }
                System.Runtime.InteropServices.Marshal.PtrToStructure(wsadata_p, wsadata);
                // Returns after cleanup unless the version written back by WSAStartup equals the
                // requested 2.2.
                if (wsadata.wVersion != BtUtil.MakeWord(2, 2))
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(wsadata_p);
                    BtUtil.WSACleanup();
                    return;
                }
                System.Runtime.InteropServices.Marshal.FreeHGlobal(wsadata_p);
            }
            else if (IntPtr.Size > 4)
            {
                WSADATA64 wsadata64 = new WSADATA64();
                wsadata_p = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(wsadata64));
                System.Runtime.InteropServices.Marshal.StructureToPtr(wsadata64, wsadata_p, false);
                if (BtUtil.WSAStartup(BtUtil.MakeWord(2, 2), wsadata_p) != 0)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(wsadata_p);
                    return;
                }
                wsadata64 = new WSADATA64();
                System.Runtime.InteropServices.Marshal.PtrToStructure(wsadata_p, wsadata64);
                if (wsadata64.wVersion != BtUtil.MakeWord(2, 2))
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(wsadata_p);
                    BtUtil.WSACleanup();
                    return;
                }

                System.Runtime.InteropServices.Marshal.FreeHGlobal(wsadata_p);
            }
            else
            {
                // Reached only if IntPtr.Size is below 4; Winsock was not started, so nothing is
                // cleaned up.
                return;
            }
            BD_ADDR addr = new BD_ADDR();
            addr.addr = new byte[6];
            BLUETOOTH_SELECT_DEVICE_PARAMS p = new BLUETOOTH_SELECT_DEVICE_PARAMS();
            int ssize = System.Runtime.InteropServices.Marshal.SizeOf(p);
            p.dwSize = (UInt32)ssize;
            // From version 6.2 on, no class-of-device filter is passed; earlier systems get two
            // filter entries so the dialog lists only those classes.
            if (Environment.OSVersion.Version >= new Version(6, 2))      //win8 or server2012 and later
            {
                p.cNumDevices = 0;
                p.prgClassOfDevices = IntPtr.Zero;
            }
            else
            {
                p.cNumOfClasses = 2;
                BLUETOOTH_COD_PAIRS[] bcs = new BLUETOOTH_COD_PAIRS[2];
                bcs[0] = new BLUETOOTH_COD_PAIRS();
                bcs[1] = new BLUETOOTH_COD_PAIRS();

                // Each mask clears bits 8 to 12, the field SetCodMajor writes, and puts 1 or 2
                // there, giving 0x100 and 0x200 for the freshly zeroed pairs.
                bcs[0].ulCODMask = (UInt32)(bcs[0].ulCODMask & ~0x1F00) | 0x00000100;

                bcs[1].ulCODMask = (UInt32)(bcs[1].ulCODMask & ~0x1F00) | 0x00000200;
                // Both pairs are copied back to back into one unmanaged block, and
                // prgClassOfDevices is freed on every later exit.
                p.prgClassOfDevices = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(bcs[0]) * 2);
                System.Runtime.InteropServices.Marshal.StructureToPtr(bcs[0], p.prgClassOfDevices, false);
                System.Runtime.InteropServices.Marshal.StructureToPtr(bcs[1], p.prgClassOfDevices + System.Runtime.InteropServices.Marshal.SizeOf(bcs[0]), false);
            }

            p.pszInfo = String.Empty;
            p.hwndParent = IntPtr.Zero;
            p.fForceAuthentication = 0;
            p.fShowAuthenticated = 1;
            p.fShowRemembered = 1;
            p.fShowUnknown = 1;
            p.fAddNewDeviceWizard = 0;
            p.fSkipServicesPage = 0;
            p.pvParam = IntPtr.Zero;
            p.pDevices = IntPtr.Zero;
            // cNumDevices and pDevices are zeroed before the call because the selection result
            // comes back in them.
            p.cNumDevices = 0;
            int p_size = System.Runtime.InteropServices.Marshal.SizeOf(p);
            IntPtr p_ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(p_size);
            System.Runtime.InteropServices.Marshal.StructureToPtr(p, p_ptr, false);
            // A zero return, as when the dialog is cancelled, ends the operation after releasing
            // Winsock and both buffers.
            if (0 == BtUtil.BluetoothSelectDevices(p_ptr))
            {
                int lastError = BtUtil.GetLastError();
                BtUtil.WSACleanup();
                System.Runtime.InteropServices.Marshal.FreeHGlobal(p.prgClassOfDevices);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(p_ptr);
                return;
            }

            // Reads the struct back to pick up the device count and list pointer the call filled
            // in.
            System.Runtime.InteropServices.Marshal.PtrToStructure(p_ptr, p);
            // With no device chosen, the same cleanup runs and nothing is exported.
            if (0 == p.cNumDevices || IntPtr.Zero == p.pDevices)
            {
                BtUtil.WSACleanup();
                System.Runtime.InteropServices.Marshal.FreeHGlobal(p.prgClassOfDevices);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(p_ptr);
                return;
            }

            BLUETOOTH_DEVICE_INFO info = new BLUETOOTH_DEVICE_INFO();
            info.dwSize = (UInt32)System.Runtime.InteropServices.Marshal.SizeOf(info);
            // Only the first selected device is used, even if the user picked several.
            System.Runtime.InteropServices.Marshal.PtrToStructure(p.pDevices, info);
            // Copies the six address bytes in reverse order, so info.Address[5] becomes
            // addr.addr[0] and info.Address[0] becomes addr.addr[5].
            addr.addr[0] = info.Address[5];
            addr.addr[1] = info.Address[4];
            addr.addr[2] = info.Address[3];
            addr.addr[3] = info.Address[2];
            addr.addr[4] = info.Address[1];
            addr.addr[5] = info.Address[0];
            // Writes p back so the buffer passed to BluetoothSelectDevicesFree holds the same
            // device list pointer the selection returned.
            System.Runtime.InteropServices.Marshal.StructureToPtr(p, p_ptr, true);
            BtUtil.BluetoothSelectDevicesFree(p_ptr);
            BtUtil.WSACleanup();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(p.prgClassOfDevices);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(p_ptr);
            int cnt = selection.Count;
            // The buffer is sized for the whole selection, but non-contact items are skipped, so
            // only the first export_infos.Count slots get written.
            int export_info_mem_sz = cnt * System.Runtime.InteropServices.Marshal.SizeOf(new ExportInfo());
            IntPtr export_info_addr = System.Runtime.InteropServices.Marshal.AllocHGlobal(export_info_mem_sz);
            List<ExportInfo> export_infos = new List<ExportInfo>();
            // Every contact gets its own copy of the one chosen address, paired with its EntryID.
            for (int i = 0; i < cnt; ++i)
            {
                Outlook.ContactItem item = selection[i + 1] as Outlook.ContactItem;

                if (null != item)
                {
                    ExportInfo ei = new ExportInfo();
                    ei.id = item.EntryID;
                    ei.addr = new BD_ADDR();
                    ei.addr.addr = new byte[6];
                    for (int j = 0; j < 6; ++j) 
					{
					    ei.addr.addr[j] = addr.addr[j];
					}
                    export_infos.Add(ei);
                }
            }
            if (export_infos.Count > 0)
            {
                for (int i = 0; i < export_infos.Count; ++i)
                {
                    System.Runtime.InteropServices.Marshal.StructureToPtr(export_infos[i], export_info_addr + i * System.Runtime.InteropServices.Marshal.SizeOf(export_infos[i]), true);
                }

                // data_len covers only the written entries: 3 contacts among 5 selected items send
                // 3 * SizeOf(ExportInfo) bytes of the larger buffer.
                uint data_len = (uint)(export_infos.Count * System.Runtime.InteropServices.Marshal.SizeOf(new ExportInfo()));
                // Hands the packed entries to the tray component under the identifier string
                // COPYDATA_ID_EXPORT, and the buffer is freed once this returns.
                commApiHelper.CallApiTray(BtUtil.BTTRAY_GUID, "COPYDATA_ID_EXPORT", export_info_addr, data_len);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(export_info_addr);
            }
        }

        #region IRibbonExtensibility 成员

        /// <summary>
        /// Office asks for the ribbon XML here; it comes from the embedded resource, or is null if
        /// no resource name matches.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("OutlookAddin42010.OcmAddIn.xml");
        }

        #endregion

        #region 功能区回调

        public void Ribbon_Load(Office.IRibbonUI ribbonUI)
        {
            this.ribbon = ribbonUI;
        }

        #endregion

        #region 帮助程序

        /// <summary>
        /// Scans the manifest resource names with a case-insensitive ordinal comparison and returns
        /// the whole text of the first match, or null when none matches.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }

        #endregion
    }
}
