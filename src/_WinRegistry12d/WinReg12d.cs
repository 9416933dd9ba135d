/*
 * Reads a string value from the Windows registry through advapi32: ReadRegKey opens the key for
 * reading, queries the named value into a StringBuilder and closes the handle, returning null when
 * the key can't be opened or the query fails. The public fields mirror Win32 root-key handles,
 * error codes and access masks, including the mask ReadRegKey opens with.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace _WinRegistry12d

{
    public class WinReg12d

    {
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(
            UIntPtr hKey,
            string subKey,
            int ulOptions,
            int samDesired,
            out UIntPtr hkResult);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern Int32 RegQueryValueEx(UIntPtr hKey, string lpValueName,
            Int32 lpReserved, out UInt32 lpType, StringBuilder lpData, ref UInt32 lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern Int32 RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// Predefined root-key handles to pass as rootKey.
        /// </summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001);
        public static UIntPtr HKEY_CLASSES_ROOT = new UIntPtr(0x80000000);
        public static UIntPtr HKEY_USERS = new UIntPtr(0x80000003);

        public static int ERROR_NONE = 0;
        public static int ERROR_BADDB = 1;
        public static int ERROR_BADKEY = 2;
        public static int ERROR_CANTOPEN = 3;
        public static int ERROR_CANTREAD = 4;
        public static int ERROR_CANTWRITE = 5;
        public static int ERROR_OUTOFMEMORY = 6;
        public static int ERROR_ARENA_TRASHED = 7;
        public static int ERROR_ACCESS_DENIED = 5;
        public static int ERROR_INVALID_PARAMETERS = 87;
        public static int ERROR_NO_MORE_ITEMS = 259;

        public static int KEY_QUERY_VALUE = 0x1;
        public static int KEY_SET_VALUE = 0x2;
        public static int KEY_ENUMERATE_SUB_KEYS = 0x8;
        public static int KEY_NOTIFY = 0x10;

        public static int SYNCHRONIZE = 0x00100000;
        public static int READ_CONTROL = 0x00020000;
        /// <summary>
        /// Worked out: 0x20000 | 0x1 | 0x8 | 0x10 = 0x20019, and masking out SYNCHRONIZE (0x100000)
        /// leaves 0x20019, the mask ReadRegKey opens with.
        /// </summary>
        public static int KEY_READ = ((READ_CONTROL |
                                       KEY_QUERY_VALUE |
                                       KEY_ENUMERATE_SUB_KEYS |
                                       KEY_NOTIFY) & (~SYNCHRONIZE));

        public static int KEY_ALL_ACCESS = 0x3F;
        public static int NOT_SYNCHRONIZE = ~SYNCHRONIZE;

        public static int REG_OPTION_NON_VOLATILE = 0x0;


        public static string ReadRegKey(UIntPtr rootKey, string keyPath, string valueName)
        {
            UIntPtr hKey;
            if (RegOpenKeyEx(rootKey, keyPath, 0, WinReg12d.KEY_READ, out hKey) == ERROR_NONE)
            {
                // lpcbData gives the API the buffer size in bytes and receives the size actually
                // stored; a value that doesn't fit makes the query fail, so keyvalue stays null.
                UInt32 lpcbData = 1024;
                StringBuilder lpData = new StringBuilder(2048);
                UInt32 lpType;

                string keyvalue = null;

                if (RegQueryValueEx(hKey, valueName, 0, out lpType, lpData, ref lpcbData) == ERROR_NONE)
                {
                    keyvalue = lpData.ToString();
                }

                // The handle is closed whether or not the query succeeded, before returning.
                RegCloseKey(hKey);

                return keyvalue;
            }

            return null;
        }
    }
}
