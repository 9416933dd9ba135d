/*
 * Checks the IniFile read and write helpers on real files. Reads must match section and key names
 * regardless of case and surrounding spaces, trim values, and fall back to the default for a
 * missing key, section or file. Writes must create the file, replace keys in place and append new
 * keys and sections.
 */
using System.IO;
using Xunit;

public class IniFileTests
{
    [Fact]
    public void GetIniFileString_reads_the_value_or_gives_the_default()
    {
        string file = Path.GetTempFileName();
        // The [Other] section also holds Name, so a reader ignoring sections would return wrong;
        // the padded header and key test trimming, and grün checks non-ASCII text.
        File.WriteAllText(file, "[Other]\nName=wrong\n\n[ Paths ]\n  Work Dir = /tmp/work  \nName=grün\n");

        Assert.Equal("/tmp/work", IniFile.GetIniFileString(file, "paths", "WORK DIR", "none"));
        Assert.Equal("grün", IniFile.GetIniFileString(file, "Paths", "Name", "none"));
        Assert.Equal("none", IniFile.GetIniFileString(file, "Paths", "Missing", "none"));
        Assert.Equal("none", IniFile.GetIniFileString(file, "Missing", "Name", "none"));
        Assert.Equal("none", IniFile.GetIniFileString(file + ".absent", "Paths", "Name", "none"));
    }

    [Fact]
    public void PutIniFileString_creates_replaces_and_adds()
    {
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        // A nonzero result means the write went through; the last test shows 0 on failure.
        Assert.NotEqual(0, IniFile.PutIniFileString(file, "Main", "Mode", "fast"));
        Assert.NotEqual(0, IniFile.PutIniFileString(file, "Main", "Mode", "slow"));
        Assert.NotEqual(0, IniFile.PutIniFileString(file, "Main", "Size", "10"));
        Assert.NotEqual(0, IniFile.PutIniFileString(file, "Extra", "Mode", "other"));

        // Lines end in a bare \n, the replaced Mode keeps its place ahead of Size, and the new
        // section goes at the end.
        Assert.Equal("[Main]\nMode=slow\nSize=10\n[Extra]\nMode=other\n", File.ReadAllText(file));
        Assert.Equal("slow", IniFile.GetIniFileString(file, "Main", "Mode", ""));
        Assert.Equal("10", IniFile.GetIniFileString(file, "Main", "Size", ""));
        Assert.Equal("other", IniFile.GetIniFileString(file, "Extra", "Mode", ""));
    }

    [Fact]
    public void PutIniFileString_gives_0_when_the_file_cannot_be_written()
    {
        // The random folder is never created, so the file cannot be opened and the write must
        // report 0 instead of throwing.
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.ini");

        Assert.Equal(0, IniFile.PutIniFileString(file, "Main", "Mode", "fast"));
    }
}
