// Stand-in for the host media stack: its logger and delegate types, written from what src/ calls.
using System;

namespace VALMEBEX {
    /// <summary>
    /// An action with one argument.
    /// </summary>
    public delegate void SingleAction<T>(T p);

    /// <summary>
    /// A function with one argument.
    /// </summary>
    public delegate TResult SingleFunction<T, TResult>(T p);

    /// <summary>
    /// Writes one line a message on standard error, with its level.
    /// </summary>
    public static class Log {
        private static void Write(string level, string message, Exception ex) {
            Console.Error.WriteLine(ex == null ? "{0}: {1}" : "{0}: {1} {2}", level, message, ex == null ? null : ex.Message);
        }

        /// <summary>
        /// Log an error.
        /// </summary>
        public static void Error(string message) {
            Write("ERROR", message, null);
        }

        /// <summary>
        /// Log an error with its exception.
        /// </summary>
        public static void Error(string message, Exception ex) {
            Write("ERROR", message, ex);
        }

        /// <summary>
        /// Log a formatted error.
        /// </summary>
        public static void ErrorFormat(string format, params object[] args) {
            Write("ERROR", string.Format(format, args), null);
        }

        /// <summary>
        /// Log formatted information.
        /// </summary>
        public static void InfoFormat(string format, params object[] args) {
            Write("INFO", string.Format(format, args), null);
        }

        /// <summary>
        /// Log a debug message with its exception.
        /// </summary>
        public static void Debug(string message, Exception ex) {
            Write("DEBUG", message, ex);
        }
    }
}
