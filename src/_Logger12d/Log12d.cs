/*
 * Writes log lines to up to two files, opening, appending and closing each file per message so no
 * handle stays open. Init picks a target file from a path supplied by check_for_log_file's --work
 * and --log options or, when a print method finds no file set, from the LogFolder and LogFileName
 * app settings with oblazo.log as the fallback name. Each Init fills one of two file slots, and
 * the first also writes a "Process Started" line. Log_Level gates ordinary messages and, below 5,
 * shortens exception text.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Configuration;

namespace _Logger12d
{
    public class Log12d
    {
        /// <summary>
        /// 0 silences message_log_print; below 5 exception text is trimmed and only the outermost
        /// exception is logged; 5 and above keeps full text and walks inner exceptions.
        /// </summary>
        long log_level = 1;
        /// <summary>
        /// Size limit in bytes; Init deletes an existing log file larger than this.
        /// </summary>
        long max_log_size = 1000000;
        const string def_log_name = "oblazo.log";
        const string def_log_path = @"%TEMP%\12d";
        const string configVarFolder = "LogFolder";
        const string configVarFile = "LogFileName";
        const string optionArgFolder = "--work";
        const string optionArgFile = "--log";
        const string optionLogLevel = "--level";
        const string strException = "Exception:";
        const string slash = "/";
        const string slosh = @"\";
        const string colon = ":";
        const string dash = "-";
        const string dashdash = "--";
        const string percent = "%";

        FileInfo file1;
        FileInfo file2;
        bool use_console;
        int processid;
        public long Log_Level
        {
            get { return log_level; }
            set { log_level = value; }
        }

        public void Dispose()
        {
            // Only drops the file references; append opens and closes files per message, and the
            // next print call re-runs Init.
            file1 = null;
            file2 = null;
        }

        public void message_log_print(string fmt, params object[] args)
        {
            // Ordinary messages need a level above zero; both string overloads run a default Init
            // on first use.
            if (log_level > 0)
            {
                if(file1 == null)
                {
                    Init(null, null);
                }
                string msg = string.Format(fmt, args);
                append(msg);
            }
        }
        public void error_log_print(string fmt, params object[] args)
        {
            if (file1 == null)
            {
                Init(null, null);
            }
            string msg = string.Format(fmt, args);
            append(msg);
        }
        /// <summary>
        /// Unlike the string overloads this does not call Init, so it writes only to targets
        /// already set. Below level 5 only the outer exception is appended; otherwise each inner
        /// exception becomes its own entry.
        /// </summary>
        public void error_log_print(Exception ex)
        {
            try
            {
                Exception dex = ex;
                do
                {
                    append(dex.ToString());
                    if (log_level < 5)
                        break;
                    dex = dex.InnerException;
                } while (dex != null);
            }
            catch (Exception impex)
            {
                append("Error generating log entry : " + impex.Message);
            }
        }

        private void append_to(StreamWriter streamWriter, string msg)
        {
            string prefix = "";
            // processid is set by Init, so entries written before any Init carry no prefix.
            if(processid > 0)
            {
                prefix = "PID: [" + processid + "] " + DateTime.Now.ToString() + " : ";
            }

            streamWriter.WriteLine(prefix + msg);
        }

        private void append_to(FileStream fileStream, string msg)
        {
            StreamWriter w1 = new StreamWriter(fileStream);
            append_to(w1, msg);
        }

        private void append(string msg)
        {
            if(log_level < 5)
            {
                // Below level 5 the text is cut at the first line break after the last
                // "Exception:", so "System.IO.IOException: Disk full" followed by a stack trace
                // keeps only that first line; a break directly after the colon (cr == ix) leaves
                // the text whole.
                int ix = msg.LastIndexOf(strException);
                if (ix > -1)
                {
                    ix += strException.Length;
                    int cr = msg.IndexOf(Environment.NewLine, ix, StringComparison.Ordinal);
                    if (cr > ix)
                        msg = msg.Substring(0, cr);
                }
            }
            // Each file is written in its own try, so a failure on one is swallowed and doesn't
            // stop writing to the other.
            if (file1 != null)
            {
                try
                {
                    StreamWriter w1 = File.AppendText(file1.FullName);
                    append_to(w1, msg);
                    w1.Close();
                }
                catch
                {

                }
            }
            if (file2 != null)
            {
                try
                {
                    StreamWriter w2 = File.AppendText(file2.FullName);
                    append_to(w2, msg);
                    w2.Close();
                }
                catch
                {

                }
            }
            if(use_console)
            {
                Console.WriteLine(msg);
            }
        }

        private DirectoryInfo check_folder(string folder_path)
        {
            // Creates a missing folder; returns null for an empty path or when the folder can't be
            // created or read.
            DirectoryInfo di = null;
            try
            {
                if(folder_path.Length > 0)
                {
                    if (!Directory.Exists(folder_path))
                    {
                        di = Directory.CreateDirectory(folder_path);
                    }
                    else
                    {
                        di = new DirectoryInfo(folder_path);
                    }
                }
            }
            catch
            {

            }
            return di;
        }

        public void check_for_log_file(string[] args, string progname)
        {
            if (args.Length > 0)
            {
                // check to see if a log file is specified on the command line
                string log_folder = null;
                string log_file = null;
                string txt = null;
                // check_arg may advance ix past a flag's value so that value isn't read as another
                // option; a later flag overrides an earlier one.
                for (int ix = 0; ix < args.Length; ix++)
                {
                    txt = check_arg(args, ref ix, optionArgFolder);
                    if (txt != null)
                        log_folder = txt.TrimEnd();
                    else
                    {
                        txt = check_arg(args, ref ix, optionArgFile);
                        if (txt != null)
                            log_file = txt.TrimEnd();
                    }
                }
                if (log_file != null && log_file.Length > 0)
                {
                    // A name with no slash or backslash goes into the --work folder, e.g. --work
                    // C:\logs --log run.log gives C:\logs\run.log; a folder without --log changes
                    // nothing.
                    if(log_file.IndexOf(slosh) < 0 && log_file.IndexOf(slash) < 0 && log_folder != null && log_folder.Length > 0)
                    {
                        log_file = Path.Combine(log_folder, log_file.TrimEnd());
                    }
                    Init(log_file, progname);
                }
            }
        }
        
        private string check_arg(string[] args, ref int argIndex, string flag)
        {
            string txt = null;
            string v = args[argIndex];
            if (v.StartsWith(dash) || v.StartsWith(slash))
            {
                bool match = v.StartsWith(flag);
                // Besides any argument starting with the full flag, a two-character argument
                // matches the short form: for --log, left is "-l" and right "/l".
                if (!(match) && v.Length == 2)
                {
                    string left = flag.Substring(0, 2);
                    if (flag.StartsWith(dashdash))
                    {
                        left = flag.Substring(1, 2);
                    }
                    string right = (left.StartsWith(slash) ? dash : slash) + left.Substring(1);
                    match = v.StartsWith(left) || v.StartsWith(right);
                }
                if (match)
                {
                    //  pull the string value corresponding to this flag
                    int ix = v.IndexOf(colon);
                    // Text after the first colon is the value, so --log:C:\x.log yields C:\x.log;
                    // without a colon the next argument is taken and argIndex advanced past it.
                    if (ix > 0)
                    {
                        txt = v.Substring(ix + 1);
                    }
                    else if ((argIndex + 1) < args.Length)
                    {
                        txt = args[++argIndex];
                    }
                }
            }
            return txt;
        }

        public void Init(string path, string progname)
        {
            DirectoryInfo di = null;
            string file_path = null;
            FileInfo fi = null;

            // Computed before any slot is filled, so "Process Started" is written only by the
            // first Init or the first after Dispose.
            bool first_init = (file1 == null && file2 == null);

            processid = Process.GetCurrentProcess().Id;

            try
            {
                if (path != null && path.Length > 0)
                {
                    int pf;
                    // Only the first %NAME% is expanded, e.g. %TEMP%\12d\x.log with TEMP set to
                    // C:\T becomes C:\T\12d\x.log; with no closing % the rest of the path is the
                    // name, and an unset variable expands to nothing.
                    if((pf = path.IndexOf(percent)) > -1)
                    {
                        int pe = path.IndexOf(percent, pf + 1);
                        if (pe == -1)
                            pe = path.Length;
                        string rp = Environment.GetEnvironmentVariable(path.Substring(pf + 1, pe - pf - 1));
                        path = path.Substring(0, pf) + rp + (pe == path.Length ? "" : path.Substring(pe + 1, path.Length - pe - 1));
                    }
                    //  the path is bad, either the folder or file doesn't exist or the folder or file
                    //      are malformed and the check_folder method return null (indicating failed access)
                    //      and the directory_info returned is used to check if the folder exists, then
                    //      attempt to create the file or fall back to the default file path
                    if (File.Exists(path))
                    {
                        fi = new FileInfo(path);
                        file_path = fi.FullName;
                    }
                    else
                    {
                        // If the folder can't be created, file_path stays null, the FileInfo
                        // constructor throws and the catch below logs the error, leaving the
                        // current files in place.
                        string folder_path = Path.GetDirectoryName(path.TrimEnd());
                        di = check_folder(folder_path);
                        // A bare file name has no folder and is used as given.
                        if (di != null || folder_path.Length == 0)
                        {
                            file_path = path.TrimEnd();
                        }
                        fi = new FileInfo(file_path);
                    }
                }
                else
                {
                    // A missing setting counts as empty, so the default log name below applies.
                    string pconfigFolder = ConfigurationManager.AppSettings[configVarFolder] ?? "";
                    string pconfigFile = ConfigurationManager.AppSettings[configVarFile] ?? "";
                    //  File.config vars
                    di = check_folder(pconfigFolder);
                    if (pconfigFile.Length > 0)
                    {
                        if(di != null)
                        {
                            file_path = Path.Combine(pconfigFolder, pconfigFile);
                        }
                        else
                        {
                            // filename_only
                            file_path = pconfigFile;
                        }
                        fi = new FileInfo(file_path);
                    }
                }
                // Reached only in the settings branch without LogFileName: the default name goes
                // into the settings folder when usable, otherwise the working directory.
                if (fi == null)
                {
                    if(di != null)
                    {
                        file_path = Path.Combine(di.FullName, def_log_name);
                    }
                    else
                    {
                        file_path = def_log_name;
                    }
                    fi = new FileInfo(file_path);
                }
                // An existing file above 1000000 bytes is deleted here, so the log restarts on the
                // next append.
                if (fi != null && fi.Exists && fi.Length > max_log_size)
                {
                    //  delete here against the length and running log escape mechanism
                    fi.Delete();
                }
                if (fi == null && file1 == null && file2 == null)
                    use_console = true;
                else
                    use_console = false;
                // The first Init fills file1 and the second file2; a third, with both set,
                // replaces file1, so at most two files receive each message.
                if (file1 == null || file2 != null)
                    file1 = fi;
                else
                    file2 = fi;

                fi = null;

                string msg = "Process Started: " + (progname == null ? "" : progname);
                if (first_init)
                    append(msg);
            }
            catch
            {
                // this open file LEAVES open file1 and file2 in the currently set state
                if (path != null && path.Length > 0)
                    append("Logger12d.Init.Exception: Error opening log file [" + path + "]");
            }
        }

        public void log_command_line(string[] args)
        {
            string cmdLine = "Command Line: " + Environment.CommandLine;
            append(cmdLine);
        }

        public void log_completion()
        {
            string msg = "Process Completed Normally";
            append(msg);
        }
    }
}
