/*
 * Command-line entry that builds and sends a feedback package. ParseInputArgs fills activeParam
 * from the -E, -P, -A, -S and -C arguments. Main then copies the log folder matching the -A folder
 * into a temporary NewLog folder, zips it as log.zip inside the -A folder, zips the whole -A
 * folder into Feedback.zip beside it, and hands everything to FeedBackToCBS. log.zip has to be
 * written before the outer archive so that it is included.
 */
using System.IO;
using System;
using System.Diagnostics;
using System.Net;
using System.Timers;

namespace FeedBack
{
    class Program
    {
        /// <summary>
        /// Nothing here changes it, so every report is sent as Feedback.
        /// </summary>
        static FeedBackToCBS.FeedbackState feedbackState= FeedBackToCBS.FeedbackState.Feedback;
        static ActiveParam activeParam = new ActiveParam();
        WebClient webClient = new WebClient();
        static void Main(string[] args)
        {
            if (!ParseInputArgs(args))
            {
                return;
            }
      
            // The archive goes in the parent of the -A folder so it is not among the files being
            // zipped. -A is required: without it the path is null and Path.Combine throws.
            string affixFile = Path.GetDirectoryName(activeParam.affixPath);
            affixFile = Path.Combine(affixFile, "Feedback.zip");
            if (File.Exists(affixFile))
            {
                try
                {
                    File.Delete(affixFile);
                }
                catch
                {
                }
            }

            try
            {
                string configPath = activeParam.affixPath;
                // Example: C:\App\DBCache gives C:\App\Log as the source and C:\App\NewLog as the
                // staging folder.
                string logPath = configPath.Replace("DBCache", "Log");
                string newLogPath = configPath.Replace("DBCache", "NewLog");
                // A path without DBCache has no log folder to map to; the throw jumps to the empty
                // catch and skips the log step.
                if (newLogPath == configPath)
                {
                    throw new DirectoryNotFoundException("No DBCache folder in " + configPath);
                }
                Directory.CreateDirectory(newLogPath);

                foreach (string logFile in Directory.GetFiles(logPath))
                {
                    try
                    {
                        string newLogFile = Path.Combine(newLogPath, Path.GetFileName(logFile));
                        // File.Copy without overwrite throws if the file already exists in
                        // staging; a failure skips only that file.
                        File.Copy(logFile, newLogFile);
                    }
                    catch
                    {
                    }
                }

                {
                    string newLogFile = Path.Combine(configPath, "log.zip");
                    ZipHelper.ZipDirectory(newLogPath, newLogFile);
                    try
                    {
                        Directory.Delete(newLogPath, true);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // Runs even when the log step failed; an exception here ends Main before anything is
            // sent.
            ZipHelper.ZipDirectory(activeParam.affixPath, affixFile);

            FeedBackToCBS ftc = new FeedBackToCBS();
            // The -S value is passed as the sender mail argument.
            ftc.SendMailToCBS(activeParam.subject, activeParam.supportEmail, activeParam.SystemProductId, activeParam.content, affixFile, feedbackState);
        }

        /// <summary>
        /// Compares names case-insensitively across all running processes.
        /// </summary>
        static bool CheckProcess(string processName)
        {
            Process[] pl =Process.GetProcesses();
            foreach (Process p in pl)
            {
                if (p.ProcessName.ToLower() ==processName.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false for a null array or when no pair was parsed. Names are case-sensitive, so
        /// -e does not set the email. A -P value that is not a number, such as -P abc, falls back
        /// to 1283.
        /// </summary>
        private static bool ParseInputArgs(string[] args)
        {
            if (args == null)
            {
                return false;
            }

            CommandArgs commandArgs = CommandLine.Parse(args);
            if (commandArgs == null || commandArgs.ArgPairs == null || commandArgs.ArgPairs.Count <= 0)
            {
                return false;
            }

            if (commandArgs.ArgPairs.ContainsKey("E"))
            {
                activeParam.supportEmail = commandArgs.ArgPairs["E"];
            }

            try
            {
                if (commandArgs.ArgPairs.ContainsKey("P"))
                {
                    activeParam.SystemProductId = Convert.ToInt32(commandArgs.ArgPairs["P"]);
                }
            }
            catch
            {
                activeParam.SystemProductId = 1283;
            }
            if (commandArgs.ArgPairs.ContainsKey("A"))
            {
                activeParam.affixPath = commandArgs.ArgPairs["A"];
            }

            if (commandArgs.ArgPairs.ContainsKey("S"))
            {
                activeParam.subject = commandArgs.ArgPairs["S"];
            }
            if (commandArgs.ArgPairs.ContainsKey("C"))
            {
                activeParam.content = commandArgs.ArgPairs["C"];
            }
            return true;
        }
    }
}
