/*
 * Checks that WinReg12d.ReadRegKey returns a stored value and null otherwise, reading from the
 * file named by REGISTRY_INI.
 */
using System.IO;
using System.Runtime.InteropServices;
using _WinRegistry12d;
using Xunit;

public class WinReg12dTests
{
    // The advapi32 stand-in reads REGISTRY_INI from the process's native environment.
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public void ReadRegKey_gives_the_value_or_null()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "[HKEY_LOCAL_MACHINE\\Software\\Tool]\nInstallDir=/opt/tool\nLong=" + new string('x', 600) + "\n");
        setenv("REGISTRY_INI", file, 1);

        Assert.Equal("/opt/tool", WinReg12d.ReadRegKey(WinReg12d.HKEY_LOCAL_MACHINE, @"Software\Tool", "InstallDir"));
        // The same path under HKEY_CURRENT_USER has no section, so the root key is part of the
        // lookup.
        Assert.Null(WinReg12d.ReadRegKey(WinReg12d.HKEY_CURRENT_USER, @"Software\Tool", "InstallDir"));
        Assert.Null(WinReg12d.ReadRegKey(WinReg12d.HKEY_LOCAL_MACHINE, @"Software\Tool", "Missing"));
        // A 600-character value must give null, not a truncated string.
        Assert.Null(WinReg12d.ReadRegKey(WinReg12d.HKEY_LOCAL_MACHINE, @"Software\Tool", "Long"));
    }
}
