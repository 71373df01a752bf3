/*
 * Writes timestamped log lines to a per-process text file in a Config\Logs folder beside the
 * running assembly. GetObject lazily creates and caches an instance. The constructor derives the
 * log name from the process id and creates a named Mutex. WriteLog holds that mutex while it
 * formats the line, picks or rolls the file, and appends. GetLogFilePath builds the folder path,
 * and EnsureLongPath adds the extended-length prefix to rooted paths of 260 characters or more.
 * Exceptions inside WriteLog are swallowed, so a logging failure does not reach the caller.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace IxsaTra.loggers
{
    public class CLogger
    {
        /// <summary>
        /// This is a named mutex, but its name includes the process id, so normally only code in
        /// the same process contends for it. WaitOne in WriteLog waits with no timeout.
        /// </summary>
        private Mutex m_objMutex;

        private static CLogger m_object;

        private string m_FilePath = "";

        private string m_FileName = "";

        private string m_CurrentFilePath = "";

        /// <summary>
        /// 10485760 bytes is 10 × 1024 × 1024; once the current file grows past this size, the next
        /// write starts a new file.
        /// </summary>
        private int m_MaxFileSize = 10485760;

        private string m_JobId = "";

        private CLogger()
        {
            int processId =
                System.Diagnostics.Process.GetCurrentProcess().Id;

            // For example, process id 4321 gives "Pprt4321", and the mutex name becomes
            // "SPSTPprt4321".
            m_FileName =
                "Pprt" + processId.ToString();

            m_objMutex =
                new Mutex(false, "SPST" + m_FileName);
        }

        /// <summary>
        /// The instance is created on the first call and returned from then on.
        /// </summary>
        public static CLogger GetObject()
        {
            if (m_object == null)
            {
                m_object = new CLogger();
            }

            return m_object;
        }

        public void WriteLog(
            string text,
            [CallerLineNumber]
            int lineNumber = 0,
            [CallerMemberName]
            string memberName = "")
        {
            try
            {
               
                m_objMutex.WaitOne();
                string separator = " : ";

                // The fields are joined with " : " in this order: time, caller member, caller
                // line, message text.
                string[] fields =
                {
                    DateTime.Now.ToString("dd MM yy HH:mm:ss"),
                    memberName,
                    lineNumber.ToString(),
                    text
                };

                string logLine =
                    string.Join(separator, fields);

                ///Setting Log

                if (string.IsNullOrEmpty(m_CurrentFilePath))
                {
                    // string.Join places m_FileName between the two parts, so the name is the
                    // timestamp, then m_FileName, then ".txt", for example
                    // "<timestamp>Pprt4321.txt".
                    string[] fileNameParts =
                    {
                        DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                        ".txt"
                    };

                    string newFileName =
                        string.Join(m_FileName, fileNameParts);

                    // If GetLogFilePath returns an empty string, the path stays empty, the
                    // FileInfo below throws and is swallowed, and the next call tries again.
                    m_CurrentFilePath =
                        CLogger.GetLogFilePath(
                            newFileName);
                }

                var fileInfo =
                    new FileInfo(m_CurrentFilePath);

                // An empty file is created first so the size check below has a file to measure.
                if (!File.Exists(m_CurrentFilePath))
                {
                    File.Create(m_CurrentFilePath).Close();
                }

                // The roll happens before the append, so the line that crossed the limit goes into
                // the new file, which AppendAllText creates.
                if (fileInfo.Length > m_MaxFileSize)
                {
                    string[] fileNameParts =
                    {
                        DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                        ".txt"
                    };

                    string newFileName =
                        string.Join(m_FileName, fileNameParts);

                    m_CurrentFilePath =
                        GetLogFilePath(newFileName);
                }

                // Each line is written with a leading newline, so a new file begins with an empty
                // line.
                File.AppendAllText(
                    m_CurrentFilePath,
                    Environment.NewLine + logLine);

                return;
            }
            catch (Exception)
            {
                // Any failure (path, I/O or mutex) is dropped, and the line is lost.
                return;
            }
            finally
            {
                try
                {
                   
                    // ReleaseMutex throws if this thread does not own the mutex, for example when
                    // WaitOne itself failed; that exception is swallowed here.
                    m_objMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns an empty string if any step fails, for example when the folder cannot be
        /// created; the error is only written to the console.
        /// </summary>
        public static string GetLogFilePath(
            string fileName)
        {
            string logFilePath = "";

            try
            {
                // The resulting folder is <assembly folder>\Config\Logs.
                string logDirectory =
                    Path.Combine(
                        Path.GetDirectoryName(
                            Path.GetFullPath(
                                System.Reflection.Assembly
                                    .GetExecutingAssembly()
                                    .Location)),
                        "Config",
                        "Logs");

                // The folder is created on first use, so a fresh install needs no existing Logs
                // folder.
                if (!Directory.Exists(logDirectory))
                    Directory.CreateDirectory(logDirectory);

                var rawPath = Path.Combine(
                    logDirectory,
                    fileName);

                logFilePath = EnsureLongPath(rawPath);
            }
            catch (Exception ex)
            {
                 Console.WriteLine(ex.Message);
            }

            return logFilePath;
        }

        /// <summary>
        /// Blank or relative paths are returned unchanged. Rooted paths are normalised with
        /// GetFullPath before the length check.
        /// </summary>
        public static string EnsureLongPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Only rooted paths are needed for actual IO
            if (!Path.IsPathRooted(path))
                return path;

            // For example, a rooted path of 300 characters comes back as \\?\ followed by the
            // path, while one of 100 characters comes back only normalised.
            string fullPath = Path.GetFullPath(path);

            // Long paths without the extended prefix get it added
            if (fullPath.Length >= 260 &&
                !fullPath.StartsWith(@"\\?\"))
            {
                return @"\\?\" + fullPath;
            }

            return fullPath;
        }
    }
}
