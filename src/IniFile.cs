/*
 * Reads and writes single values in a Windows INI file by calling the kernel32 private-profile
 * functions directly; the two static helpers take the file path on every call.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Summary description for IniFile
/// </summary>
public class IniFile
{
    private string iniFile;

    [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, int nSize, string lpFilename);

    [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, EntryPoint = "WritePrivateProfileStringW", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFilename);

    public IniFile(string file_name)
    {
        iniFile = file_name;
    }

    public static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
    {
        // The API copies the value, or defaultValue when the section or key is missing, into this
        // 1024-character buffer and ends it with a null character.
        string return_buffer = new string(' ', 1024);

        GetPrivateProfileString(category, key, defaultValue, return_buffer, 1024, iniFile);
        // Splitting at the null drops the leftover space padding, so a stored value "abc" comes
        // back as "abc".
        string[] parts = return_buffer.Split('\0');
        return parts[0];
    }

    public static int PutIniFileString(string iniFile, string category, string key, string newValue)
    {
        // Returns the API's result unchanged: nonzero on success, zero on failure.
        return WritePrivateProfileString(category, key, newValue, iniFile);
    }
}
