/*
 * Starts cba.exe from a CustomBA folder next to the running assembly on a BackgroundWorker, waits
 * for it to exit, then broadcasts a result code. RunCbaExeAsync queues DoWork_RunCbaExe, which
 * stores an int in the worker result: cba.exe's exit code, 1 when the file is missing, or 2 when
 * Process.Start throws Win32Exception. Completed_RunCbaExe reads that int and sends it through the
 * MVVM Light messenger as a NotificationMessage<int> with the notification "close".
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using NLog.Config;

namespace GALRALIX.CADCAM.Setup.Launcher
{
    public static class StartApplicationsService
    {
        private static Logger logger = LogManager.GetLogger("StartApplicationsService");

        public static void RunCbaExeAsync(string commandLine)
        {
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += DoWork_RunCbaExe;
            bgWorker.RunWorkerCompleted += Completed_RunCbaExe;

            if (!bgWorker.IsBusy)
            {
                bgWorker.RunWorkerAsync(commandLine);
            }
        }

        private static void DoWork_RunCbaExe(object sender, DoWorkEventArgs eventArgs)
        {
            string commandLine = (string)eventArgs.Argument;

            // CodeBase is a file URI, so its path is unescaped (%20 becomes a space) before use;
            // an assembly at C:\Setup\Launcher.exe leads to C:\Setup\CustomBA\cba.exe.
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            FileInfo file = new FileInfo(Uri.UnescapeDataString(uri.Path));
            string exec = Path.Combine(file.DirectoryName, @"CustomBA");
            exec = Path.Combine(exec, "cba.exe");
            FileInfo execFileInfo = new FileInfo(exec);

            if (execFileInfo.Exists)
            {
                logger.Info("Launching cba.exe with commandline = {0}", commandLine);

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.Verb = "runas"; //quick fix for admin rights required because only user running with admin rights
                startInfo.FileName = exec;
                startInfo.Arguments = commandLine;
                try
                {
                    using (Process cbaProcess = Process.Start(startInfo))
                    {
                        logger.Debug("Waiting for cba.exe exit");
                        // Blocks only the worker thread until cba.exe ends, so the UI stays
                        // responsive.
                        cbaProcess.WaitForExit();
                        logger.Debug(string.Format("cba.exe exitcode = [{0}]", cbaProcess.ExitCode));
                        eventArgs.Result = cbaProcess.ExitCode;
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Reached for example when the elevation prompt raised by the runas verb is
                    // declined.
                    eventArgs.Result = 2;
                    logger.Error("User denied administrator rights!");
                }
            }
            else
            {
                eventArgs.Result = 1;
                logger.Error("cba.exe does not exist!");
            }
        }

        private static void Completed_RunCbaExe(object sender, RunWorkerCompletedEventArgs eventArgs)
        {
            logger.Trace("Begin Completed_RunCbaExe()");
            // RunWorkerCompleted is raised on the starting thread when that thread has a
            // synchronization context, such as the WPF dispatcher, so messenger recipients run
            // there too.
            int exitCode = (int)eventArgs.Result;
            logger.Debug(string.Format("exitcode = [{0}]", exitCode));

            logger.Trace("End Completed_RunCbaExe()");
            // Recipients registered for NotificationMessage<int> get the exit code as the message
            // content.
            Messenger.Default.Send(new NotificationMessage<int>(exitCode, "close"));
        }

    }
}
