/*
 * Appends timestamped lines to one log file per day under the root folder, named yyyyMMdd.log from
 * the current date. A single static lock serializes writes across every instance. The folder is
 * created on each write if it is absent, and the log type argument is not kept.
 */
using System;
using System.IO;

namespace VALRELIO.Services.AccessGate.Common.Queueger
{
    /// <summary>
    /// 日志类型
    /// </summary>
    public enum LogType
    {
        FileLog
    }

    /// <summary>
    /// 消息类型
    /// </summary>
    public enum MsgType
    {
        Information,
        Error
    }

    /// <summary>
    /// 按日写入 root 目录下的日志文件
    /// </summary>
    public class Queueger
    {
        private static readonly object thisLock = new object();
        private readonly string _root;

        public Queueger(string root, LogType logType)
        {
            _root = root;
        }

        public void Write(string text, MsgType msgType)
        {
            lock (thisLock)
            {
                Directory.CreateDirectory(_root);
                File.AppendAllText(Path.Combine(_root, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, msgType, text, Environment.NewLine));
            }
        }
    }
}
