/*
 * Appends timestamped lines to a single log file under the user's temp folder, shared through the
 * StaticLogger instance. Writes are serialized by a per-instance lock. The folder is created on
 * each write, so logging continues if it is deleted while the program runs.
 */
using System;
using System.IO;

namespace Gartetix.GartetixX.Log
{
    public enum ErrorLogLevel
    {
        Info,
        Error
    }

    public enum ErrorCodes
    {
        LicenceReadError
    }

    public class ErrorLogger
    {
        #region Felder

        /// <summary>
        /// Per instance, so only writes through the same logger are serialized.
        /// </summary>
        private readonly object _lock = new object();

        public static ErrorLogger StaticLogger { get; } = new ErrorLogger();

        public static string LogFilePath { get; } = Path.Combine(Path.GetTempPath(), "gartetixX", "gartetixX.log");

        #endregion

        #region Methoden

        /// <summary>
        /// ErrorCode(ErrorCodes.LicenceReadError) yields "[LicenceReadError] ", with a trailing
        /// space for the message that follows.
        /// </summary>
        public static string ErrorCode(ErrorCodes aErrorCode)
        {
            return $"[{aErrorCode}] ";
        }

        public void Log(ErrorLogLevel aLevel, string aSource, string aMessage, Exception aException = null)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                // The exception's ToString, including its stack trace, is appended after the
                // message. A null exception adds only a trailing space.
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {aLevel} {aSource}: {aMessage} {aException}{Environment.NewLine}");
            }
        }

        public void Log(ErrorLogLevel aLevel, string aSource, Exception aException)
        {
            // aException must not be null, because its Message is read.
            Log(aLevel, aSource, aException.Message, aException);
        }

        #endregion
    }
}
