// Stand-in for the maker's separate logging component DSS.DSSLogger, which can't be had here.
// Only the members the library calls. Each Info call appends one line
// (time, component, class, method, text) to the log file DSSLogger.log in the temp folder
// (Path.GetTempPath()). Writers in several AppDomains share the file through a named mutex.
using System;
using System.IO;
using System.Threading;

namespace DSS.DSSLogger
{
    /// <summary>ログを出すコンポーネント</summary>
    public enum ComponentType
    {
        SAMURAI,
    }

    /// <summary>ログ出力インターフェイス</summary>
    public interface IDssLog
    {
        void Info(string className, string methodName, string format, params object[] args);
    }

    /// <summary>ロガーを作る</summary>
    public static class LogManager
    {
        /// <summary>ログファイルのパス</summary>
        public static readonly string LogFilePath = Path.Combine(Path.GetTempPath(), "DSSLogger.log");

        public static IDssLog GetFileLogger(ComponentType component)
        {
            return new FileLogger(component);
        }

        private class FileLogger : IDssLog
        {
            private readonly ComponentType _component;

            public FileLogger(ComponentType component)
            {
                _component = component;
            }

            public void Info(string className, string methodName, string format, params object[] args)
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}{5}",
                    DateTime.Now, _component, className, methodName, string.Format(format, args), Environment.NewLine);
                using (Mutex mutex = new Mutex(false, "DSS.DSSLogger"))
                {
                    mutex.WaitOne();
                    try
                    {
                        File.AppendAllText(LogFilePath, line);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }
    }
}
