/*
 * Collects crash-report file paths and hands them to a native reporting library through P/Invoke.
 * WSCaptureException keeps log and dump paths in separate lists, joins each list into a
 * comma-separated string and passes both to CrashHelper.CaptureExceptionData. CrashHelper holds
 * one static flag set by Init, and captures and UnInit reach the native library only while that
 * flag is true, so Init must run first. Init and CaptureExceptionData turn exceptions from the
 * native calls into false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Syromex.CrashReport
{
   
    [Flags]
    public enum FeedbackState
    {
        Feedback, //意见反馈        
        ProductError, //产品错误
        Tips//提示
    }

    //上传错误文件类型
    [Flags]
    public enum ExceptionFileType
    {
        ExceptionLog = 0x0001,
        ExceptionCrash = 0x0002,
        ExceptionResource = 0x0003
    };

    public class WSCaptureException
    {
        /// <summary>
        /// Log paths in the order they were added; duplicates are kept.
        /// </summary>
        private List<string> logFiles;

        private List<string> dumpFiles;

        public WSCaptureException()
        {
            this.logFiles = new List<string>();
            this.dumpFiles = new List<string>();
        }

        /// <summary>
        /// A null or empty name is ignored. ExceptionLog goes to logFiles and ExceptionCrash to
        /// dumpFiles. Any other value, including ExceptionResource, matches no case and is dropped
        /// without notice.
        /// </summary>
        public void AddFile(string filename, ExceptionFileType filetype)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            switch (filetype)
            {
                case ExceptionFileType.ExceptionLog:
                    this.logFiles.Add(filename);
                    break;
                case ExceptionFileType.ExceptionCrash:
                    this.dumpFiles.Add(filename);
                    break;
            }
        }

        /// <summary>
        /// Appends each path followed by a comma, so ["a.log", "b.log"] becomes "a.log,b.log,".
        /// Upload strips the trailing comma afterwards.
        /// </summary>
        private void Copyto(List<string> from, StringBuilder content)
        {
            foreach (string str in from)
            {
                content.Append(str);
                content.Append(",");
            }
            content.ToString().TrimEnd(new char[] { ',' });
        }

        /// <summary>
        /// Returns false without calling native code when the pid is zero or negative, the version
        /// is null or empty, or both lists are empty. Otherwise it returns true once the capture
        /// call has been made, whatever CaptureExceptionData reports.
        /// </summary>
        public bool Upload(int productpid, string version, string szErrorType, int nErrorTime)
        {
            if (productpid <= 0 || string.IsNullOrEmpty(version) || (this.logFiles.Count <= 0 && this.dumpFiles.Count <= 0))
            {
                return false;
            }
            StringBuilder content = new StringBuilder();
            StringBuilder builder = new StringBuilder();
            this.Copyto(this.logFiles, content);
            this.Copyto(this.dumpFiles, builder);
            // TrimEnd removes every trailing comma, so "a.log," becomes "a.log" and an empty list
            // gives "". The feedback and resource paths are always sent empty.
            CrashHelper.CaptureExceptionData(productpid, version, content.ToString().TrimEnd(new char[] { ',' }), builder.ToString().TrimEnd(new char[] { ',' }), string.Empty, string.Empty, szErrorType, nErrorTime);
            return true;
        }
    }

    /// <summary>
    /// Process-wide static wrapper around the BugReportClient.dll entry points.
    /// </summary>
    public class CrashHelper
    {
        //是否启动错误捕获成功;
        private static bool startSuccess = false;

        //调用捕获接口,启动异常捕获模块
        [DllImport("BugReportClient.dll", CharSet = CharSet.Unicode, EntryPoint = "CBSHPInit")]
        private static extern bool InitInno();

        //调用捕获接口,结束异常捕获模块
        [DllImport("BugReportClient.dll", EntryPoint = "CBSHPUnInit")]
        private static extern bool UnInitInno();

        /// <summary>
        /// CharSet.Unicode marshals the strings as UTF-16. The EntryPoint field maps this managed
        /// name to the differently named native export.
        /// </summary>
        [DllImport("BugReportClient.dll", CharSet = CharSet.Unicode, EntryPoint = "CBSCaptureExceptionData")]
        static extern bool CBSCaptureExceptionDataInno(
            int productpid,
            string version,
            string szExLogFile,
            string szCrashFile,
            string szFeedBackFile,
            string szResourceFile,
            string szErrorType,
            int nErrorTime
            );

        /// <summary>
        /// 启动异常捕获模块
        /// </summary>
        public static bool Init()
        {
            // A missing DLL or export throws here. The catch records the module as not started, so
            // later captures return false and UnInit does nothing.
            try
            {
                startSuccess = InitInno();
                return startSuccess;
            }
            catch
            {
                startSuccess = false;
                return startSuccess;
            }
        }

        /// <summary>
        /// 结束异常捕获模块
        /// </summary>
        public static void UnInit()
        {
            // Native shutdown runs only after a successful Init. Exceptions from it are not caught
            // here.
            if (startSuccess)
            {
                UnInitInno();
            }
        }

        /// <summary>
        /// 错误捕获接口
        /// </summary>
        /// <param name="productpid">PID号</param>
        /// <param name="version">产品版本号</param>
        /// <param name="szExLogFile">错误文件路径(Log文件路径)</param>
        /// <param name="szCrashFile">错误内存dump文件路径</param>
        /// <param name="szFeedBackFile">反馈信息文件路径</param>
        /// <param name="szResourceFile">程序资源文件路径</param>
        /// <param name="szErrorType">错误标志</param>
        /// <param name="nErrorTime">错误时间戳</param>
        /// <returns>错误捕获成功返回 true,否则返回 false </returns>
        public static bool CaptureExceptionData(
             int productpid, [MarshalAs(UnmanagedType.LPWStr)] string version, 
             [MarshalAs(UnmanagedType.LPWStr)] string szExLogFile,
             [MarshalAs(UnmanagedType.LPWStr)] string szCrashFile,
             [MarshalAs(UnmanagedType.LPWStr)] string szFeedBackFile,
             [MarshalAs(UnmanagedType.LPWStr)] string szResourceFile,
             [MarshalAs(UnmanagedType.LPWStr)] string szErrorType, int nErrorTime)
        {
            try
            {
                // Without a successful Init, this returns false without touching native code.
                if (startSuccess)
                {
                    return CBSCaptureExceptionDataInno(productpid, version, szExLogFile, szCrashFile, szFeedBackFile, szResourceFile, szErrorType, nErrorTime);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }       
    }
}
