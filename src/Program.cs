/*
 * Kills helper processes once a watched process is gone. With one argument, Main2 runs. A
 * background task polls the process whose id is that argument every five seconds and sets Kill.
 * Meanwhile the main thread reads standard input lines of the form type,status,id to keep lists of
 * ffmpeg and detector process ids, and kills every tracked id when Kill is set or input ends. With
 * any other argument count, Main takes a process id and executable paths, and after that process
 * exits kills each ffmpeg or detector process running from those paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
namespace FFmpegListren
{
    class Program
    {
        /// <summary>
        /// Process id parsed from the single argument in Main2; the watcher task stops when this
        /// process has exited or cannot be found.
        /// </summary>
        static int VODId;
        static Task ListrenTask;
        /// <summary>
        /// Ids of ffmpeg processes reported as started and not yet reported as stopped; an id
        /// reported as started twice appears twice.
        /// </summary>
        static List<int> FFmpegIds;
        static List<int> DetectorIds;
        /// <summary>
        /// Set only by the watcher task; the input loop sees it only after its next ReadLine
        /// returns.
        /// </summary>
        static bool Kill;

        /// <summary>
        /// Kills ffmpeg processes whose executable full path equals fileName, so same-named
        /// processes started from other locations keep running. Reading MainModule can throw for
        /// some processes, and the inner catch skips just that process.
        /// </summary>
        private static void FFmpageKill(string fileName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("ffmpeg");
                if (processes.Length > 0)
                {
                    foreach (Process process in processes)
                    {
                        try
                        {
                            if (process.MainModule.FileName == fileName)
                            {
                                process.Kill();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Same path matching as FFmpageKill, applied to processes named detector.
        /// </summary>
        private static void DetectorKill(string fileName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("detector");
                if (processes.Length > 0)
                {
                    foreach (Process process in processes)
                    {
                        try
                        {
                            if (process.MainModule.FileName == fileName)
                            {
                                process.Kill();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {

            }
        }
        static void Main(string[] args)
        {
            // Any other count uses args[0] as the watched process id, args[1] as the ffmpeg path
            // and an optional args[2] as the detector path.
            if (args.Length == 1)
            {
                Main2(args);
                return;
            }
            try
            {
                while (true)
                {
                    bool isClose = false;
                    try
                    {
                        if (Process.GetProcessById(int.Parse(args[0])).HasExited)
                        {
                            isClose = true;
                        }
                    }
                    catch
                    {
                        // A failed lookup counts as closed: the process is gone, or args[0] is
                        // missing or not a number. With no arguments, reading args[1] then throws
                        // and the outer catch ends the program.
                        isClose = true;
                    }
                    if (isClose)
                    {
                        FFmpageKill(args[1]);
                        if (args.Length > 2)
                        {
                            DetectorKill(args[2]);
                        }
                        break;
                    }
                    else
                    {
                        // Blocks until a line of input arrives, so the exit check reruns once per
                        // line read.
                        Console.ReadLine();
                    }
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Kills each tracked ffmpeg process that is still running and removes the ids it handled
        /// from the list.
        /// </summary>
        static void FFmpageKill()
        {
            lock (FFmpegIds)
            {
                for (int i = 0; i < FFmpegIds.Count; i++)
                {
                    try
                    {
                        Process process= Process.GetProcessById(FFmpegIds[i]);
                        if (process!=null&& !process.HasExited)
                        {
                            process.Kill();
                        }
                        // Removes by value, which drops the first occurrence, and i-- keeps the
                        // index on the element that shifts into place. For example, with [10,20],
                        // removing 10 at i=0 leaves [20], and the next pass checks 20 at i=0. If
                        // GetProcessById throws because the process is gone, the id stays and the
                        // loop moves on.
                        FFmpegIds.Remove(FFmpegIds[i]);
                        i--;
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Mirror of FFmpageKill for the detector id list.
        /// </summary>
        static void DetectorKill()
        {
            lock (DetectorIds)
            {
                for (int i = 0; i < DetectorIds.Count; i++)
                {
                    try
                    {
                        Process process = Process.GetProcessById(DetectorIds[i]);
                        if (process != null && !process.HasExited)
                        {
                            process.Kill();
                        }
                        DetectorIds.Remove(DetectorIds[i]);
                        i--;
                    }
                    catch
                    {
                    }
                }
            }
        }
        static void Main2(string[] args)
        {
            try
            {
                VODId = int.Parse(args[0]);
                FFmpegIds = new List<int>();
                DetectorIds = new List<int>();
                // Watcher loop: a missing process makes GetProcessById throw, which is treated the
                // same as an exited one.
                ListrenTask = Task.Run(async () =>
                {
                    while (true)
                    {
                        try
                        {
                            if (Process.GetProcessById(VODId).HasExited)
                            {
                                Kill = true;
                            }
                        }
                        catch
                        {
                            Kill = true;
                        }
                        if (Kill)
                        {
                            break;
                        }
                        else
                        {
                            await Task.Delay(5000);
                        }
                    }
                });
                while (true)
                {
                    string line = Console.ReadLine();
                    // Kill is checked only after ReadLine returns, so cleanup happens at the next
                    // input line after the watched process ends. It also happens at end of input,
                    // where ReadLine returns null.
                    if (Kill || line == null)
                    {
                        FFmpageKill();
                        DetectorKill();
                        break;
                    }
                    else  if (line!=null&& line.Split(',').Length>=3 && int.TryParse(line.Split(',')[2], out int tempId))
                        {
                            // For example, "ffmpeg,start,1234" gives type ffmpeg, status start and
                            // id 1234. Lines with fewer than three fields or a non-numeric third
                            // field were skipped by the condition above, and fields past the third
                            // are ignored.
                            string tempType = line.Split(',')[0];
                            string tempStatus = line.Split(',')[1];
                        // Types other than ffmpeg and detector fall through with no effect.
                        if (tempType == "ffmpeg")
                        {
                            lock (FFmpegIds)
                            {
                                if (tempStatus == "start")
                                {
                                    FFmpegIds.Add(tempId);
                                }
                                else
                                {
                                    // Any status other than start removes one occurrence of the
                                    // id; ids not in the list are ignored.
                                    if (FFmpegIds.Contains(tempId))
                                    {
                                        FFmpegIds.Remove(tempId);
                                    }
                                }
                            }
                        }
                        else
                        if (tempType == "detector")
                        {
                            lock (DetectorIds)
                            {
                                if (tempStatus == "start")
                                {
                                    DetectorIds.Add(tempId);
                                }
                                else
                                {
                                    if (DetectorIds.Contains(tempId))
                                    {
                                        DetectorIds.Remove(tempId);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

    }
}
