/*
 * Runs a short demonstration of the helper libraries: opens a log from the command-line flags,
 * logs the current folder's file names, writes and reads back one INI value in the temp folder,
 * then logs a registry value and the completion line.
 */
using System;
using System.IO;
using _FileUtils12d;
using _Logger12d;
using _WinRegistry12d;

class Program
{
    static int Main(string[] args)
    {
        Log12d log = new Log12d();
        log.check_for_log_file(args, "Example");
        log.log_command_line(args);

        DirectoryInfo folder = new DirectoryInfo(Directory.GetCurrentDirectory());
        log.message_log_print("Files here: {0}", File12d.list_files_in_folder(ref folder, "*", false));

        string ini_file = Path.Combine(Path.GetTempPath(), "example.ini");
        IniFile.PutIniFileString(ini_file, "Example", "Greeting", "hello");
        log.message_log_print("{0} [Example] Greeting = {1}", ini_file, IniFile.GetIniFileString(ini_file, "Example", "Greeting", ""));

        string version = WinReg12d.ReadRegKey(WinReg12d.HKEY_CURRENT_USER, @"Software\Example", "Version");
        // ReadRegKey gives null for an absent value, so the fallback text keeps the logged line
        // readable.
        log.message_log_print(@"HKEY_CURRENT_USER\Software\Example Version = {0}", version ?? "(not found)");

        log.log_completion();
        return 0;
    }
}
