/*
 * Blocks or re-enables USB mass storage by setting the Start value of the USBSTOR service key
 * under HKLM: 4 to block, 3 to unblock. IsBlocked reports true only when it reads 4. Block and
 * Unblock log each success and each exception through Helper.EventLogger.
 */
using Microsoft.Win32;
using System;

namespace DORMEVEL.WinForms
{
    public static class UsbBlocker
    {
        /// <summary>
        /// The Start DWORD of the USB mass-storage service, where 3 means manual start and 4 means
        /// disabled.
        /// </summary>
        const string RegPath = @"SYSTEM\CurrentControlSet\Services\USBSTOR";

        public static void Block()
        {
            try
            {
                // Opening the key for writing under HKLM needs administrative rights; without them
                // the exception is logged by the catch. A missing key changes nothing and logs
                // nothing.
                using var key = Registry.LocalMachine.OpenSubKey(RegPath, true);
                if (key != null)
                {
                    key.SetValue("Start", 4, RegistryValueKind.DWord);
                    Helper.EventLogger.LogEventAPI(0, "USB_POLICY", "USB storage BLOCKED by policy", null, null);
                }
            }
            catch (Exception ex)
            {
                Helper.EventLogger.LogEventAPI(0, "USB_POLICY", "Block error: " + ex.Message, null, null);
            }
        }

        public static void Unblock()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegPath, true);
                if (key != null)
                {
                    key.SetValue("Start", 3, RegistryValueKind.DWord);
                    Helper.EventLogger.LogEventAPI(0, "USB_POLICY", "USB storage UNBLOCKED by policy", null, null);
                }
            }
            catch (Exception ex)
            {
                Helper.EventLogger.LogEventAPI(0, "USB_POLICY", "Unblock error: " + ex.Message, null, null);
            }
        }

        public static bool IsBlocked()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegPath, false);
                if (key != null)
                {
                    var val = key.GetValue("Start");
                    // A value that is not an int makes the cast throw, and the catch turns that
                    // into false, the same result as a missing key or value.
                    return val != null && (int)val == 4;
                }
            }
            catch { }
            return false;
        }
    }
}
