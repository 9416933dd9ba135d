/*
 * Drives the Log12d logger through its setup paths and output rules using real files. A log comes
 * from command-line flags via check_for_log_file, from a direct Init path, or, when a message is
 * printed with no log open, from the LogFolder and LogFileName application settings. Further tests
 * cover deletion of an oversized log, a second Init adding another target, Log_Level filtering,
 * stack-trace detail, and the start, command-line and completion lines.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using _Logger12d;
using Xunit;

public class Log12dTests
{
    static string temp_path()
    {
        return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    }

    /// <summary>
    /// Throws and catches for real so both exceptions carry stack traces, with the first linked as
    /// the second's InnerException.
    /// </summary>
    static Exception thrown_with_inner()
    {
        try
        {
            try
            {
                throw new InvalidOperationException("inner problem");
            }
            catch (Exception inner)
            {
                throw new ApplicationException("outer problem", inner);
            }
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    [Fact]
    public void check_for_log_file_opens_a_bare_log_name_in_the_work_folder()
    {
        string work = temp_path();
        new Log12d().check_for_log_file(new[] { "input.dat", "--work", work, "--log", "run.log" }, "tool");

        string first = File.ReadAllLines(Path.Combine(work, "run.log"))[0];
        // The first line carries the process id in brackets, then any text up to " : Process
        // Started: " and the program name passed in.
        Assert.Matches(@"^PID: \[" + Environment.ProcessId + @"\] .+ : Process Started: tool$", first);

        string bare = Path.GetRandomFileName();
        // A bare log name with no work folder lands in the current directory, which is why the
        // file is deleted afterwards.
        new Log12d().check_for_log_file(new[] { "--log", bare }, "tool");
        Assert.True(File.Exists(bare));
        File.Delete(bare);
    }

    [Theory]
    [InlineData("-w|{0}|-l|run.log")]
    [InlineData("/w|{0}|/l|run.log")]
    [InlineData("--work:{0}|--log:run.log")]
    public void check_for_log_file_takes_the_short_forms_and_flag_colon_value(string command_line)
    {
        string work = temp_path();
        // Each case is split on '|' into arguments, so a flag and its value are either separate
        // entries or joined by a colon.
        new Log12d().check_for_log_file(string.Format(command_line, work).Split('|'), "tool");

        Assert.True(File.Exists(Path.Combine(work, "run.log")));
    }

    [Fact]
    public void check_for_log_file_uses_a_log_name_with_a_slash_as_given()
    {
        string work = temp_path();
        string log_file = Path.Combine(temp_path(), "run.log");
        new Log12d().check_for_log_file(new[] { "--work", work, "--log", log_file }, "tool");

        Assert.True(File.Exists(log_file));
        // A log name holding a directory separator is used as given, and the work folder is then
        // never created.
        Assert.False(Directory.Exists(work));
    }

    [Fact]
    public void Init_expands_the_first_variable_and_creates_the_folder()
    {
        string folder = temp_path();
        Environment.SetEnvironmentVariable("LOG_TEST_FOLDER", folder);
        // The %LOG_TEST_FOLDER% reference is expanded from the environment, and the missing folder
        // and its sub folder are created before the file opens.
        new Log12d().Init("%LOG_TEST_FOLDER%/sub/run.log", "tool");

        Assert.True(File.Exists(Path.Combine(folder, "sub", "run.log")));
    }

    [Fact]
    public void Init_deletes_a_log_over_1000000_bytes()
    {
        string log_file = Path.GetTempFileName();
        // 1000001 bytes is one over the limit, so Init removes the old content before writing and
        // no run of x's may remain.
        File.WriteAllText(log_file, new string('x', 1000001));
        new Log12d().Init(log_file, "tool");

        Assert.DoesNotContain("xxx", File.ReadAllText(log_file));
    }

    [Fact]
    public void a_second_Init_adds_a_file_that_gets_every_later_line()
    {
        string first = Path.GetTempFileName(), second = Path.GetTempFileName();
        Log12d log = new Log12d();
        log.Init(first, "tool");
        // The second Init keeps the first file and adds another; the start line goes only to the
        // first, but every later message reaches both.
        log.Init(second, "tool");
        log.message_log_print("hello {0}", 42);

        Assert.Contains("hello 42", File.ReadAllText(first));
        Assert.Contains("hello 42", File.ReadAllText(second));
        Assert.DoesNotContain("Process Started", File.ReadAllText(second));
    }

    [Fact]
    public void the_first_message_with_no_log_takes_it_from_the_config()
    {
        string folder = temp_path(), config = Path.GetTempFileName();
        string xml = "<configuration><appSettings><add key=\"LogFolder\" value=\"" + folder + "\" /><add key=\"LogFileName\" value=\"{0}\" /></appSettings></configuration>";
        File.WriteAllText(config, string.Format(xml, "app.log"));
        // Points the app domain at a temp config file, so the logger's appSettings lookup reads
        // LogFolder and LogFileName from it.
        AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);

        new Log12d().message_log_print("named");
        Assert.Contains("named", File.ReadAllText(Path.Combine(folder, "app.log")));

        File.WriteAllText(config, string.Format(xml, ""));
        // RefreshSection drops the cached appSettings so the rewritten file is read; an empty
        // LogFileName falls back to oblazo.log in LogFolder.
        ConfigurationManager.RefreshSection("appSettings");
        new Log12d().message_log_print("default");
        Assert.Contains("default", File.ReadAllText(Path.Combine(folder, "oblazo.log")));

        string other = temp_path();
        File.WriteAllText(config, "<configuration><appSettings><add key=\"LogFolder\" value=\"" + other + "\" /></appSettings></configuration>");
        ConfigurationManager.RefreshSection("appSettings");
        // Here LogFileName is absent altogether, and the same default name is used in the new
        // folder.
        new Log12d().message_log_print("missing");
        Assert.Contains("missing", File.ReadAllText(Path.Combine(other, "oblazo.log")));
    }

    [Fact]
    public void Log_Level_0_silences_messages_but_not_errors()
    {
        string log_file = Path.GetTempFileName();
        Log12d log = new Log12d();
        log.Init(log_file, "tool");
        // Set after Init, so the start line is already written; level 0 drops message_log_print
        // output while error_log_print still writes.
        log.Log_Level = 0;
        log.message_log_print("quiet {0}", 1);
        log.error_log_print("loud {0}", 2);

        string text = File.ReadAllText(log_file);
        Assert.DoesNotContain("quiet 1", text);
        Assert.Contains("loud 2", text);
    }

    [Fact]
    public void error_log_print_cuts_the_stack_trace_below_level_5_and_adds_inner_exceptions_at_5()
    {
        string short_log = Path.GetTempFileName(), full_log = Path.GetTempFileName();
        Log12d log = new Log12d();
        log.Init(short_log, "tool");
        // At the default level only the exception's type and message are logged, with no "   at "
        // stack frame lines.
        log.error_log_print(thrown_with_inner());

        string text = File.ReadAllText(short_log);
        Assert.Contains("System.ApplicationException: outer problem", text);
        Assert.DoesNotContain("   at ", text);

        log = new Log12d();
        log.Init(full_log, "tool");
        log.Log_Level = 5;
        log.error_log_print(thrown_with_inner());

        text = File.ReadAllText(full_log);
        Assert.Contains("   at ", text);
        // At level 5 the inner exception shows twice: inside the outer exception's own text and
        // again as a separately logged inner exception.
        Assert.Equal(2, Regex.Matches(text, "System.InvalidOperationException: inner problem").Count);
    }

    [Fact]
    public void log_command_line_and_log_completion_write_their_lines()
    {
        string log_file = Path.GetTempFileName();
        Log12d log = new Log12d();
        log.Init(log_file, "tool");
        log.log_command_line(new string[0]);
        log.log_completion();

        string text = File.ReadAllText(log_file);
        // The command line comes from Environment.CommandLine, not from the args array, which is
        // empty here, and the line ends in a bare \n.
        Assert.Contains(" : Command Line: " + Environment.CommandLine + "\n", text);
        // log_completion writes the last line of the file.
        Assert.EndsWith(" : Process Completed Normally\n", text);
    }
}
