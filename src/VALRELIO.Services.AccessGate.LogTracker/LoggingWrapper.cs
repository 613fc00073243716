/*
 * Writes log lines through a Queueger created on each call for a folder under the log root. The
 * level-and-message overload also records which method called it.
 */
using System;
using System.Diagnostics;
using System.IO;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.Queueger;

namespace VALRELIO.Services.AccessGate.LogTracker
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Warn,
        Error
    }

    /// <summary>
    /// 写入 ConfigConstString.LogRoot 下的日志
    /// </summary>
    public static class LoggingWrapper
    {
        /// <summary>
        /// 写日志，并记下 skipFrames 层之上的调用方法
        /// </summary>
        public static void Write(LogLevel level, string message, Exception exception = null, int skipFrames = 1)
        {
            // Frame 0 is this method, so the default of 1 names its caller; a helper that wraps
            // this call should pass 2.
            var method = new StackFrame(skipFrames).GetMethod();
            // The exception is appended as its ToString text; a null exception leaves that part
            // empty.
            Write("AccessGate", level, string.Format("{0}.{1}: {2} {3}", method?.DeclaringType, method?.Name, message, exception));
        }

        /// <summary>
        /// 写入分类目录下的日志
        /// </summary>
        public static void Write(string category, LogLevel level, string message)
        {
            new Queueger(Path.Combine(ConfigConstString.LogRoot, category), LogType.FileLog).Write(level + " " + message, MsgType.Information);
        }
    }
}
