/*
 * Polls the file system until a file can be opened, a file has vanished or a folder has been
 * deleted, and lists a folder's files as one string. Each wait loop retries with Thread.Sleep,
 * times itself with a Stopwatch and throws a plain Exception when the limit passes, so the waits
 * only ever return true. The shorter overloads supply a 50 ms retry interval, a five-minute limit
 * and shared access.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace _FileUtils12d
{
    public class File12d
    {
        const int def_retry_interval = 50;
        /// <summary>
        /// 5 * 60 * 1000 = 300000 ms, five minutes.
        /// </summary>
        const int def_wait_limit = 5 * 60 * 1000;

        //	5/3/2015 - void returned bool tri-state design replaced with exception
        public static bool wait_on_file(ref string file_path, int max_wait_ms, int retry_interval_ms)
        {
            return wait_on_file(ref file_path, max_wait_ms, retry_interval_ms, false);
        }

        public static bool wait_on_file(ref string file_path, int max_wait_ms)
        {
            return wait_on_file(ref file_path, max_wait_ms, def_retry_interval, false);
        }

        public static bool wait_on_file(ref string file_path)
        {
            return wait_on_file(ref file_path, def_wait_limit, def_retry_interval, false);
        }

        public static bool wait_on_file(ref string file_path, int max_wait_ms, int retry_interval_ms, bool need_exclusive)
        {
            Stopwatch sw = Stopwatch.StartNew();
            do
            {
                // A failed exclusive open clears this flag, so when exclusivity is requested only
                // an exclusive open counts as success and the shared attempt is skipped for that
                // round.
                bool try_shared = true;
                if (need_exclusive)
                {
                    try
                    {
                        // ReadWrite with FileShare.None opens only when no other handle shares the
                        // file; reading one byte proves access, and an empty file still passes
                        // because ReadByte then returns -1 rather than throwing.
                        using (FileStream fileMonitor = new FileStream(file_path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 8))
                        {
                            fileMonitor.ReadByte();
                            fileMonitor.Close();
                            break;
                        }
                    }
                    catch
                    {
                        try_shared = false;
                    }
                }

                if (try_shared)
                {
                    try
                    {
                        // A read with FileShare.Read can coexist with other readers; any failure,
                        // including a file that doesn't exist yet, is swallowed and retried, so
                        // this also waits for a file to appear.
                        using (FileStream fileMonitor = new FileStream(file_path, FileMode.Open, FileAccess.Read, FileShare.Read, 8))
                        {
                            fileMonitor.ReadByte();
                            fileMonitor.Close();
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // The limit is checked only after a failed round, and exceeding it throws instead
                // of returning false.
                if (sw.ElapsedMilliseconds > max_wait_ms)
                {
                    throw new Exception($"wait_on_file {file_path} timed out");
                }
                Thread.Sleep(retry_interval_ms);
            } while (true);
            return true;
        }

        public static bool wait_on_file_to_go(ref string file_path)
        {
            return wait_on_file_to_go(ref file_path, def_wait_limit, def_retry_interval);
        }

        public static bool wait_on_file_to_go(ref string file_path, int max_wait_ms)
        {
            return wait_on_file_to_go(ref file_path, max_wait_ms, def_retry_interval);
        }

        public static bool wait_on_file_to_go(ref string file_path, int max_wait_ms, int retry_interval_ms)
        {
            Exception hide = null;
            Stopwatch sw = Stopwatch.StartNew();
            // Only existence is polled; this method neither opens nor deletes the file.
            while(File.Exists(file_path))
            {
                if (sw.ElapsedMilliseconds > max_wait_ms)
                    throw new Exception($"wait_on_file {file_path} failed to release: {hide}", hide);
                Thread.Sleep(retry_interval_ms);
            }
            return true;
        }

        public static bool wait_on_delete_folder(ref DirectoryInfo folder, int max_wait_ms, int retry_interval_ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (folder.Exists)
            {
                try
                {
                    // Delete(true) removes the folder with its contents; the break ends the loop
                    // on success without re-reading folder.Exists.
                    folder.Delete(true);
                    break;
                }
                catch
                {
                    // The limit is checked only when the delete throws, for example while a file
                    // inside is still in use.
                    if (sw.ElapsedMilliseconds > max_wait_ms)
                    {
                        throw new Exception($"wait on delete folder {folder.Name} timeout");
                    }
                }
                Thread.Sleep(retry_interval_ms);
            }
            return true;
        }

        public static string list_files_in_folder(ref DirectoryInfo folder, string mask, bool full_path)
        {
            // Each name is followed by a space, so a.txt and b.txt give "a.txt b.txt "; a missing
            // folder or an enumeration error returns an empty string.
            string file_list = "";
            try
            {
                if (folder.Exists)
                {
                    // full_path picks full paths from Directory.GetFiles, otherwise bare names
                    // from the top level only.
                    if (full_path)
                    { 
                        string[] files = Directory.GetFiles(folder.FullName, mask);
                        for (int ix = 0; ix < files.Length; ix++)
                        {
                            file_list += files[ix] + " ";
                        }
                    }
                    else
                    {
                        FileInfo[] files = folder.GetFiles(mask, SearchOption.TopDirectoryOnly);
                        foreach (var file in files)
                        {
                            file_list += file.Name + " ";
                        }
                    }
                }
            }
            catch
            {

            }
            return file_list;
        }
    }
}
