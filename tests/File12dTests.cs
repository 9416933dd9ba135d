/*
 * Exercises the File12d waiting and listing helpers against real temp files. Each wait test starts
 * a delayed background task that creates, releases or deletes the file, then checks that a wait
 * with a generous limit returns true. A wait whose limit runs out before anything changes must
 * throw Exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _FileUtils12d;
using Xunit;

public class File12dTests
{
    static string temp_path()
    {
        // GetRandomFileName only makes a name and creates nothing, so the path starts out absent,
        // which the missing-file cases rely on.
        return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    }

    [Fact]
    public void wait_on_file_returns_once_the_file_can_be_read_and_throws_after_the_limit()
    {
        string path = temp_path();
        // The write happens about 200 ms later on an unawaited thread-pool task, so wait_on_file
        // has to keep polling until the file appears.
        Task.Delay(200).ContinueWith(t => File.WriteAllText(path, "data"));
        Assert.True(File12d.wait_on_file(ref path, 5000, 20));

        string missing = temp_path();
        // Nothing ever creates this path, so the wait runs out; Assert.Throws matches the exact
        // type, so a plain Exception is expected, not a subclass.
        Assert.Throws<Exception>(() => File12d.wait_on_file(ref missing, 100, 20));
    }

    [Fact]
    public void wait_on_file_with_need_exclusive_waits_while_another_handle_holds_it()
    {
        string path = Path.GetTempFileName();
        // FileShare.ReadWrite lets other handles open the file for reading and writing, so a
        // shared open still works while an exclusive one cannot.
        FileStream holder = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

        Assert.True(File12d.wait_on_file(ref path, 100, 20, false));
        // The holder is not released until the task below starts, so the exclusive wait sees the
        // file locked for its whole limit.
        Assert.Throws<Exception>(() => File12d.wait_on_file(ref path, 100, 20, true));

        Task.Delay(200).ContinueWith(t => holder.Dispose());
        Assert.True(File12d.wait_on_file(ref path, 5000, 20, true));
    }

    [Fact]
    public void wait_on_file_to_go_returns_once_the_file_is_gone_and_throws_while_it_stays()
    {
        string path = Path.GetTempFileName();
        // GetTempFileName creates the file, so waiting for it to go fails while it stays.
        Assert.Throws<Exception>(() => File12d.wait_on_file_to_go(ref path, 100, 20));

        Task.Delay(200).ContinueWith(t => File.Delete(path));
        Assert.True(File12d.wait_on_file_to_go(ref path, 5000, 20));
    }

    [Fact]
    public void wait_on_delete_folder_removes_the_tree_and_throws_when_it_cannot()
    {
        DirectoryInfo folder = new DirectoryInfo(temp_path());
        // CreateSubdirectory makes a/b beneath the folder, creating the folder with it, so the
        // delete has to remove a nested, non-empty tree.
        File.WriteAllText(Path.Combine(folder.CreateSubdirectory("a/b").FullName, "f.txt"), "x");

        Assert.True(File12d.wait_on_delete_folder(ref folder, 1000, 20));
        Assert.False(Directory.Exists(folder.FullName));

        // procfs refuses every delete, even for root.
        DirectoryInfo fixed_folder = new DirectoryInfo("/proc/" + Environment.ProcessId + "/fdinfo");
        // This path exists only on Linux, where it is built from the running process's id.
        Assert.Throws<Exception>(() => File12d.wait_on_delete_folder(ref fixed_folder, 100, 20));
    }

    [Fact]
    public void list_files_in_folder_lists_names_or_full_paths()
    {
        DirectoryInfo folder = Directory.CreateDirectory(temp_path());
        foreach (string name in new[] { "a.txt", "b.txt", "c.log" })
            File.WriteAllText(Path.Combine(folder.FullName, name), "");

        string names = File12d.list_files_in_folder(ref folder, "*.txt", false);
        // Each name is followed by one space, including the last, so the result is trimmed before
        // splitting.
        Assert.EndsWith(" ", names);
        // Sorted before comparing because directory enumeration order is not fixed.
        Assert.Equal(new[] { "a.txt", "b.txt" }, names.TrimEnd().Split(' ').OrderBy(n => n));
        // With the last argument true each entry is the full path, still followed by a space.
        Assert.Equal(Path.Combine(folder.FullName, "c.log") + " ", File12d.list_files_in_folder(ref folder, "*.log", true));

        DirectoryInfo missing = new DirectoryInfo(temp_path());
        // A folder that does not exist gives an empty string rather than an exception.
        Assert.Equal("", File12d.list_files_in_folder(ref missing, "*", false));
    }
}
