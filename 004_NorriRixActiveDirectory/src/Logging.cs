using System;
using System.Diagnostics;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// Writes timestamped log lines through <see cref="Trace"/>; the program's App.config points a
    /// trace listener at the log file. One level, set with <see cref="SetTraceLevel"/>, filters
    /// every instance.
    /// </summary>
    public class Logging
    {
        private static volatile TraceLevel _traceLevel = TraceLevel.Info;

        /// <summary>
        /// Messages above this level are dropped; a value past Verbose lets every message through.
        /// </summary>
        public static void SetTraceLevel(TraceLevel level)
        {
            _traceLevel = level;
        }

        public void Debug(string context, string format, params object[] args)
        {
            Write(TraceLevel.Verbose, context, format, args);
        }

        public void Debug(string context, object message)
        {
            Write(TraceLevel.Verbose, context, message?.ToString(), null);
        }

        public void Info(string context, string format, params object[] args)
        {
            Write(TraceLevel.Info, context, format, args);
        }

        public void Info(string context, object message)
        {
            Write(TraceLevel.Info, context, message?.ToString(), null);
        }

        public void Warning(string context, string format, params object[] args)
        {
            Write(TraceLevel.Warning, context, format, args);
        }

        public void Warning(string context, object message)
        {
            Write(TraceLevel.Warning, context, message?.ToString(), null);
        }

        public void Error(string context, string format, params object[] args)
        {
            Write(TraceLevel.Error, context, format, args);
        }

        public void Error(string context, object message)
        {
            Write(TraceLevel.Error, context, message?.ToString(), null);
        }

        public void Flush()
        {
            Trace.Flush();
        }

        /// <summary>
        /// A message without arguments is written as it is, so braces in exception texts and
        /// paths need no escaping.
        /// </summary>
        private static void Write(TraceLevel level, string context, string format, object[] args)
        {
            if (level > _traceLevel)
            {
                return;
            }

            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} [{2}] {3}", DateTime.Now, level, context, message));
        }
    }
}
