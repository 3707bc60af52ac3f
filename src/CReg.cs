/*
 * Reads, writes and deletes registry values under HKEY_LOCAL_MACHINE through P/Invoke into the
 * Windows CE core library. Each UtilRegistry read or write first opens the named subkey with
 * RegCreateKeyEx, which creates it if it is absent, into the shared hkeyCurrent field. It then
 * queries or sets one value and closes that handle, reporting any nonzero native result as false.
 * The bool overloads go through the int ones, and RegSave flushes the hive so changes reach
 * storage.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

/// <summary>
/// Holds the native declarations as private statics, so from outside only the nested UtilRegistry
/// and the public RegFlushKey import can be reached.
/// </summary>
public class CReg
{

    #region "Enumerationen"

    /// <summary>
    /// Predefined root-key handles kept as uint constants with the high bit set; they become handle
    /// values only through the unchecked cast used for hkeyHive.
    /// </summary>
    enum HKEY : uint
    {
        HKEY_CLASSES_ROOT = 0x80000000,
        HKEY_CURRENT_USER = 0x80000001,
        HKEY_LOCAL_MACHINE = 0x80000002,
        HKEY_USERS = 0x80000003,
        HKEY_PERFORMANCE_DATA = 0x80000004,
        HKEY_PERFORMANCE_TEXT = 0x80000050,
        HKEY_PERFORMANCE_NLSTEXT = 0x80000060,
        HKEY_CURRENT_CONFIG = 0x80000005,
    }

    /// <summary>
    /// Value type codes exchanged with RegQueryValueEx and RegSetValueEx; REG_DWORD and
    /// REG_DWORD_LITTLE_ENDIAN share the code 4, so either name compares equal to a DWORD type.
    /// </summary>
    enum REGTYPE
    {
        REG_NONE = 0,
        REG_SZ = 1,
        REG_EXPAND_SZ = 2,
        REG_BINARY = 3,
        REG_DWORD = 4,
        REG_DWORD_LITTLE_ENDIAN = 4,
        REG_DWORD_BIG_ENDIAN = 5,
        REG_LINK = 6,
        REG_MULTI_SZ = 7,
        REG_RESOURCE_LIST = 8
    }

    /// <summary>
    /// Disposition that RegCreateKeyEx reports back, telling whether the key was newly created or
    /// already existed.
    /// </summary>
    enum REGDISP
    {
        REG_CREATED_NEW_KEY = 0x00000001,
        REG_OPENED_EXISTING_KEY = 0x00000002
    }

    #endregion

    #region "Pinvokes"

    [DllImport("CoreDLL.DLL")]
    static extern int RegCloseKey(
        IntPtr hKey);

    [DllImport("CoreDLL.DLL")]
    static extern int RegOverridePredefKey(
        IntPtr hKey,
        IntPtr hNewHKey);

    [DllImport("CoreDLL.DLL")]
    static extern int RegOpenUserClassesRoot(
        IntPtr hToken,
        int dwOptions,
        int samDesired,
        IntPtr phkResult);

    [DllImport("CoreDLL.DLL")]
    static extern int RegOpenCurrentUser(
        int samDesired,
        IntPtr phkResult);

    [DllImport("CoreDLL.DLL")]
    static extern int RegDisablePredefinedCache();

    [DllImport("CoreDLL.DLL")]
    static extern int RegConnectRegistry(
        string lpMachineName,
        IntPtr hKey,
        IntPtr phkResult);

    [DllImport("CoreDLL.DLL")]
    static extern int RegCreateKey(
        IntPtr hKey,
        string lpSubKey,
        IntPtr phkResult);

    /// <summary>
    /// Opens or creates a subkey; phkResult and lpdwDisposition are by-ref, so the native call
    /// writes the new handle and the disposition straight into the caller's variables.
    /// </summary>
    [DllImport("CoreDLL.DLL")]
    static extern int RegCreateKeyEx(
        IntPtr hKey,
        string lpSubKey,
        int Reserved,
        string lpClass,
        int dwOptions,
        int samDesired,
        IntPtr lpSecurityAttributes,
        ref IntPtr phkResult,
        ref REGDISP lpdwDisposition);

    [DllImport("CoreDLL.DLL")]
    static extern int RegDeleteKey(
        IntPtr hKey,
        string lpSubKey);

    [DllImport("CoreDLL.DLL")]
    static extern int RegDeleteValue(
        IntPtr hKey,
        string lpValueName);

    [DllImport("CoreDLL.DLL")]
    static extern int RegEnumKey(
        IntPtr hKey,
        int dwIndex,
        string lpName,
        int cbName);

    [DllImport("CoreDll.DLL")]
    static extern int RegEnumKeyEx(
        IntPtr hKey,
        int dwIndex,
        string lpName,
        ref int lpcbName,
        int lpReserved,
        string lpClass,
        ref int lpcbClass,
        int lpftLastWriteTime);

    [DllImport("CoreDLL.DLL")]
    static extern int RegEnumValue(
        IntPtr hKey,
        int dwIndex,
        string lpValueName,
        ref int lpcbValueName,
        ref int lpReserved,
        ref int lpType,
        ref byte lpData,
        ref int lpcbData);

    [DllImport("CoreDLL.DLL")]
    static extern int RegLoadKey(
        IntPtr hKey,
        string lpSubKey,
        string lpFile);

    [DllImport("CoreDLL.DLL")]
    static extern int RegNotifyChangeKeyValue(
        IntPtr hKey,
        int bWatchSubtree,
        int dwNotifyFilter,
        IntPtr hEvent,
        int fAsynchronus);

    [DllImport("CoreDLL.DLL")]
    static extern int RegOpenKey(
        IntPtr hKey,
        string lpSubKey,
        IntPtr phkResult);

    [DllImport("CoreDll.DLL")]
    static extern int RegOpenKeyEx(
        IntPtr hKey,
        string lpSubKey,
        int ulOptions,
        int samDesired,
        ref IntPtr phkResult);

    [DllImport("CoreDLL.DLL")]
    static extern int RegQueryValue(
        IntPtr hKey,
        string lpSubKey,
        string lpValue,
        ref int lpcbValue);

    /// <summary>
    /// The three RegQueryValueEx overloads differ only in how the data buffer is marshalled: a raw
    /// pointer, a StringBuilder the native code fills with characters, or an int the value is
    /// written into. lpType and lpcbData are in/out, so the stored type and byte count come back in
    /// them.
    /// </summary>
    [DllImport("CoreDLL.DLL")]
    static extern int RegQueryValueEx(
        IntPtr hKey,
        string lpValueName,
        int Res1,
        ref REGTYPE lpType,
        IntPtr iptrData,
        ref int lpcbData);

    [DllImport("CoreDLL.DLL")]
    static extern int RegQueryValueEx(
        IntPtr hKey,
        string lpValueName,
        int Res1,
        ref REGTYPE lpType,
        StringBuilder strData,
        ref int lpcbData);

    [DllImport("CoreDLL.DLL")]
    static extern int RegQueryValueEx(
        IntPtr hKey,
        string lpValueName,
        int Res1,
        ref REGTYPE lpType,
        ref int piData,
        ref int lpcbData);

    [DllImport("CoreDLL.DLL")]
    static extern int RegReplaceKey(
        IntPtr hKey,
        string lpSubKey,
        string lpNewFile,
        string lpOldFile);

    [DllImport("CoreDLL.DLL")]
    static extern int RegRestoreKey(
        IntPtr hKey,
        string lpFile,
        int dwFlags);

    [DllImport("CoreDLL.DLL")]
    static extern int RegSaveKey(
        IntPtr hKey,
        string lpFile,
        IntPtr lpSecurityAttributes);

    [DllImport("CoreDLL.DLL")]
    static extern int RegSetValue(
        IntPtr hKey,
        string lpSubKey,
        int dwType,
        string lpData,
        int cbData);

    /// <summary>
    /// The RegSetValueEx overloads likewise choose the data marshalling; cbData is the byte count
    /// the native side reads from the supplied buffer.
    /// </summary>
    [DllImport("CoreDLL.DLL")]
    static extern int RegSetValueEx(
        IntPtr hKey,
        string lpValueName,
        int Res1,
        REGTYPE dwType,
        ref IntPtr lpData,
        int cbData);

    [DllImport("CoreDLL.DLL")]
    static extern int RegSetValueEx(
        IntPtr hKey,
        string lpValueName,
        int Res1,
        REGTYPE dwType,
        ref int piData,
        int cbData);

    [DllImport("CoreDLL.DLL")]
    static extern int RegSetValueEx(
        IntPtr hKey,
        string lpValueName,
        int Res1,
        REGTYPE dwType,
        string strData,
        int cbData);

    [DllImport("CoreDLL.DLL")]
    static extern int RegUnLoadKey(
        IntPtr hKey,
        string lpSubKey);

    [DllImport("CoreDLL.DLL")]
    static extern int RegSaveKeyEx(
        IntPtr hKey,
        string lpFile,
        IntPtr lpSecurityAttributes,
        int Flags);

    /// <summary>
    /// Public import that RegSave calls on the hive root so pending registry changes are committed
    /// to storage.
    /// </summary>
    [DllImport("coredll.dll")]
    public static extern int RegFlushKey(IntPtr hKey);

    #endregion


    /// <summary>
    /// Static helpers that work on subkeys below hkeyHive; each returns false when a native call
    /// returns a nonzero code.
    /// </summary>
    public class UtilRegistry
    {
        /// <summary>
        /// Handle of the subkey the current read or write has opened; once the open succeeds, every
        /// path through a method closes it again before returning.
        /// </summary>
        private static IntPtr hkeyCurrent;
        /// <summary>
        /// Receives the disposition from RegCreateKeyEx on each open; nothing reads it afterwards.
        /// </summary>
        private static REGDISP regdispResult;
        /// <summary>
        /// Root of every path used here. The unchecked cast turns 0x80000002 into the int
        /// -2147483646, the bit pattern of the predefined HKEY_LOCAL_MACHINE handle. Being public,
        /// it can be pointed at another root by a caller.
        /// </summary>
        public static IntPtr hkeyHive = new IntPtr(unchecked((int)HKEY.HKEY_LOCAL_MACHINE));

        /// <summary>
        /// Flushes the hive to storage; the native result is not checked, so true comes back even
        /// when the flush fails.
        /// </summary>
        public static bool RegSave()
        {   
            RegFlushKey(hkeyHive);
            return true;
        } 

        /// <summary>
        /// Deletes the named subkey below hkeyHive and returns true only when RegDeleteKey returns
        /// 0.
        /// </summary>
        public static bool DeleteKey(string strKeyName)
        {
            int err = RegDeleteKey(hkeyHive, strKeyName);

            if (err != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads a string value. Because the key is opened with RegCreateKeyEx, a missing key is
        /// created and the read then fails with false. strValue is assigned only on full success,
        /// so on any failure it keeps its incoming value.
        /// </summary>
        public static bool GetValue(string strKeyName, string strValueName, ref string strValue)
        {
            int nError;
            // 255 is passed in lpcbData as the size limit, which the API counts in bytes; a stored
            // value larger than that makes the query return a nonzero code and the method false.
            int iSize = 255;
            StringBuilder str = new StringBuilder(iSize);

            nError = RegCreateKeyEx(
                    hkeyHive,
                    strKeyName,
                    0,
                    string.Empty,
                    0,
                    0,
                    IntPtr.Zero,
                    ref hkeyCurrent,
                    ref regdispResult
                );

            // A nonzero result here means no handle was opened, so the method returns without
            // closing anything.
            if (nError != 0)
            {

                return false;
            }

            int iSizeRet = iSize;
            // Passed by ref: REG_SZ is only the starting value, and the call overwrites it with
            // the stored type, which is not checked afterwards.
            REGTYPE i32Type = REGTYPE.REG_SZ;
            nError = RegQueryValueEx(hkeyCurrent, strValueName, 0, ref i32Type, str, ref iSizeRet);
            if (nError != 0)
            {
                // Closes the key before returning so a failed query does not leave hkeyCurrent
                // open.
                RegCloseKey(hkeyCurrent);
                return false;
            }

            nError = RegCloseKey(hkeyCurrent);
            if (nError != 0)
            {
                return false;
            }
            strValue = str.ToString();

            return true;
        }

        /// <summary>
        /// Reads a DWORD, letting the native call write its bytes directly into the caller's
        /// intValue; the key is opened, and created if missing, exactly as in the string overload.
        /// </summary>
        public static bool GetValue(string strKeyName, string strValueName, ref int intValue)
        {
            int nError;

            nError = RegCreateKeyEx(
                    hkeyHive,
                    strKeyName,
                    0,
                    string.Empty,
                    0,
                    0,
                    IntPtr.Zero,
                    ref hkeyCurrent,
                    ref regdispResult
                );

            if (nError != 0)
            {

                return false;
            }

            // Marshal.SizeOf on the boxed int gives 4, the byte count of a DWORD.
            int i32Size = Marshal.SizeOf(intValue);
            REGTYPE i32Type = REGTYPE.REG_DWORD;

            nError = RegQueryValueEx(hkeyCurrent, strValueName, 0, ref i32Type, ref intValue, ref i32Size);

            if (nError != 0)
            {
                RegCloseKey(hkeyCurrent);
                return false;
            }

            nError = RegCloseKey(hkeyCurrent);

            if (nError != 0)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Reads through the int overload; any nonzero stored number maps to true, for example 2
        /// gives true and 0 gives false. boolValue is left untouched when the read fails.
        /// </summary>
        public static bool GetValue(string strKeyName, string strValueName, ref bool boolValue)
        {
            int iValue = 0;

            if (GetValue(strKeyName, strValueName, ref iValue))
            {
                boolValue = Convert.ToBoolean(iValue);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes strValue as REG_SZ, creating the subkey first if it does not exist.
        /// </summary>
        public static bool SetValue(string strKeyName, string strValueName, string strValue)
        {
            int nError;

            nError = RegCreateKeyEx(
                    hkeyHive,
                    strKeyName,
                    0,
                    string.Empty,
                    0,
                    0,
                    IntPtr.Zero,
                    ref hkeyCurrent,
                    ref regdispResult
                );

            if (nError != 0)
            {

                return false;
            }

            // The byte count is two bytes per UTF-16 character, the terminator included. For
            // "COM2:" (5 characters) that is 12. A null strValue throws at .Length before anything
            // is written.
            nError = RegSetValueEx(hkeyCurrent, strValueName, 0, REGTYPE.REG_SZ, strValue, (strValue.Length + 1) * 2);

            if (nError != 0)
            {
                RegCloseKey(hkeyCurrent);
                return false;
            }

            nError = RegCloseKey(hkeyCurrent);

            if (nError != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes intValue as a 4-byte REG_DWORD, creating the subkey first if it does not exist.
        /// </summary>
        public static bool SetValue(string strKeyName, string strValueName, int intValue)
        {
            int nError;

            nError = RegCreateKeyEx(
                  hkeyHive,
                  strKeyName,
                  0,
                  string.Empty,
                  0,
                  0,
                  IntPtr.Zero,
                  ref hkeyCurrent,
                  ref regdispResult
              );

            if (nError != 0)
            {

                return false;
            }

            int i32Size = Marshal.SizeOf(intValue);

            nError = RegSetValueEx(hkeyCurrent, strValueName, 0, REGTYPE.REG_DWORD, ref intValue, i32Size);

            if (nError != 0)
            {
                RegCloseKey(hkeyCurrent);
                return false;
            }

            nError = RegCloseKey(hkeyCurrent);

            if (nError != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Convert.ToInt16 yields 1 for true and 0 for false; that short widens to int, so the int
        /// overload stores it as a REG_DWORD that the bool GetValue reads back.
        /// </summary>
        public static bool SetValue(string strKeyName, string strValueName, bool boolValue)
        {
            return SetValue(strKeyName, strValueName, Convert.ToInt16(boolValue));
        }
    }
}
