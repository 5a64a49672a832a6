/*
 * Runs as a single-instance crash uploader. It reads PID, Version, DumpFile and LogFile from
 * key=value arguments and passes the files to the native reporting library. A named mutex stops a
 * second copy from running. The native module is started before the upload and shut down after it.
 */
using System;
using System.Threading;
using Syromex.CrashReport;

namespace BugReport
{
    static class Program
    {
        static Mutex globalMutex;

         static private bool IsInstanceRunning()
        {
            bool createNew = false;
            // Asks for initial ownership of the mutex named "CrashReport". createNew comes back
            // false when that mutex already exists, which is taken to mean another instance is
            // running.
            globalMutex = new Mutex(true, "CrashReport", out createNew);
            return !createNew;
        }

         static private void ReleaseGlobalMutex()
         {
             if (globalMutex != null)
             {
                 try
                 {
                     globalMutex.Close();
                     globalMutex = null;
                 }
                 catch
                 {
                 }
             }
         }

        [STAThread]
        static void Main(string[] args)
        {
            // Only the argument count is checked here, not which keys are present.
            if (IsInstanceRunning() || args.Length < 3)
            {
                return;
            }               
            ParamParser parser = new ParamParser(args);
            CrashHelper.Init();
            Upload(parser);
            CrashHelper.UnInit();
            ReleaseGlobalMutex();
        }

         static void Upload(ParamParser cmdParams)
         {
             WSCaptureException wSCaptureException = new WSCaptureException();
             //get params
             string productPid = cmdParams["PID"];
             string productVersion = cmdParams["Version"];
             string dumpFile = cmdParams["DumpFile"];
             string logFile = cmdParams["LogFile"];
             // A missing PID skips the upload. int.Parse below throws on non-numeric text, and
             // nothing here catches it.
             if (string.IsNullOrEmpty(productPid))
             {
                 return;
             }

             wSCaptureException.AddFile(dumpFile, ExceptionFileType.ExceptionCrash);
             wSCaptureException.AddFile(logFile, ExceptionFileType.ExceptionLog);
             // The timestamp is whole seconds since the Unix epoch in UTC, with the fraction cut
             // off by the cast. The error type is sent empty.
             wSCaptureException.Upload(int.Parse(productPid), productVersion,  String.Empty, (int)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds);
         }
    }
}
