/*
 * Runs the built program through dotnet with a watched process id and optional paths, then writes
 * lines to its standard input or closes it, and checks which helper processes it kills. The
 * helpers are copies of /bin/sleep under a temp folder, so they can be told apart by full path or
 * by id. Start records every process it launches, and Dispose ends them before deleting the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace FFmpegListren.Tests
{
    // Starts the built program as a user does, against copies of the system's sleep named
    // ffmpeg and detector; every process a test starts is ended in Dispose.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder of copies.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("ffmpeglistren").FullName;
        readonly List<Process> started = new List<Process>();

        Process Start(string fileName, params string[] args)
        {
            // Redirected input lets a test write lines, or close the stream to signal end of
            // input.
            ProcessStartInfo info = new ProcessStartInfo(fileName) { RedirectStandardInput = true };
            foreach (string arg in args)
            {
                // ArgumentList hands each argument over as is, with no quoting rules to get wrong.
                info.ArgumentList.Add(arg);
            }
            Process process = Process.Start(info);
            started.Add(process);
            return process;
        }

        string Copy(string folder, string name)
        {
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, folder)).FullName, name);
            // A repeated folder and name reuses the existing file, because File.Copy throws when
            // the target exists; ById asks for a/ffmpeg twice.
            if (!File.Exists(path))
            {
                File.Copy("/bin/sleep", path);
            }
            return path;
        }

        Process Listren(params string[] args)
        {
            string[] all = new string[args.Length + 1];
            // The program's dll sits beside the test assembly, and the dotnet host takes its path
            // as the first argument and passes the rest on.
            all[0] = Path.Combine(AppContext.BaseDirectory, "FFmpegListren.dll");
            args.CopyTo(all, 1);
            return Start("dotnet", all);
        }

        [Fact]
        public void ByPath_KillsOnlyTheGivenPathsOnceTheWatchedProcessIsGone()
        {
            Process watched = Start("sleep", "60");
            string ffmpegPath = Copy("a", "ffmpeg"), detectorPath = Copy("a", "detector");
            // The other process is also named ffmpeg but lives in folder b, so its survival shows
            // that matching is by full path, not by name.
            Process ffmpeg = Start(ffmpegPath, "60"), other = Start(Copy("b", "ffmpeg"), "60"), detector = Start(detectorPath, "60");

            // Two arguments: a line while the watched process runs kills nothing; after it is
            // gone, the next line kills the ffmpeg at the path and leaves the detector alone.
            Process listren = Listren(watched.Id.ToString(), ffmpegPath);
            listren.StandardInput.WriteLine();
            // This gives the program time to act on the line while the watched process still runs.
            Thread.Sleep(1500);
            Assert.False(listren.HasExited || ffmpeg.HasExited);
            watched.Kill();
            // Waiting makes sure the watched process is gone before the next line is written.
            watched.WaitForExit();
            listren.StandardInput.WriteLine();
            Assert.True(listren.WaitForExit(10000));
            Assert.True(ffmpeg.WaitForExit(5000));
            Assert.False(other.HasExited || detector.HasExited);

            // Three arguments: the detector at the given path goes as well.
            listren = Listren(watched.Id.ToString(), ffmpegPath, detectorPath);
            // No line is written here, so closing the input alone must trigger the kill; the
            // watched process is already gone.
            listren.StandardInput.Close();
            Assert.True(listren.WaitForExit(10000));
            Assert.True(detector.WaitForExit(5000));
            Assert.False(other.HasExited);
        }

        [Fact]
        public void ById_KillsTheRecordedIdsWhenInputCloses()
        {
            Process watched = Start("sleep", "60");
            Process a = Start(Copy("a", "ffmpeg"), "60"), b = Start(Copy("a", "detector"), "60"), c = Start(Copy("a", "ffmpeg"), "60");
            Process listren = Listren(watched.Id.ToString());
            // c is started and then stopped, so it must survive; the last line has no id.
            foreach (string line in new[] { $"ffmpeg,start,{a.Id}", $"detector,start,{b.Id}", $"ffmpeg,start,{c.Id}", $"ffmpeg,stop,{c.Id}", "ffmpeg,start" })
            {
                listren.StandardInput.WriteLine(line);
            }
            listren.StandardInput.Close();
            Assert.True(listren.WaitForExit(10000));
            Assert.True(a.WaitForExit(5000) && b.WaitForExit(5000));
            // The watched process is still running, so closed input alone triggers the kills, and
            // only ids still recorded are killed.
            Assert.False(c.HasExited || watched.HasExited);
        }

        [Fact]
        public void ById_KillsTheRecordedIdsAtTheNextLineAfterThePollSeesTheWatchedProcessGone()
        {
            Process watched = Start("sleep", "60");
            Process ffmpeg = Start(Copy("a", "ffmpeg"), "60");
            Process listren = Listren(watched.Id.ToString());
            listren.StandardInput.WriteLine($"ffmpeg,start,{ffmpeg.Id}");
            Thread.Sleep(2000);
            watched.Kill();
            watched.WaitForExit();
            // Six seconds gives the program's poll time to notice the watched process is gone; the
            // next assertion shows that noticing alone kills nothing.
            Thread.Sleep(6000);
            Assert.False(listren.HasExited || ffmpeg.HasExited);
            listren.StandardInput.WriteLine();
            Assert.True(listren.WaitForExit(10000));
            Assert.True(ffmpeg.WaitForExit(5000));
        }

        public void Dispose()
        {
            foreach (Process process in started)
            {
                // The try keeps one failing Kill from skipping the remaining processes and the
                // folder deletion.
                try
                {
                    process.Kill();
                    process.WaitForExit();
                }
                catch
                {
                }
            }
            // The recursive delete runs only after the copies have been ended.
            Directory.Delete(dir, true);
        }
    }
}
