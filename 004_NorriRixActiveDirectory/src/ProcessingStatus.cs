/*
 * Holds the running and cancel flags of one analysis and passes progress text to any subscribers.
 * One side sets CancellationPending and the worker polls it, while ReportProgress raises
 * ProgressUpdated.
 */
using System;

namespace NorriRix.ActiveDirectory
{
    /// <summary>
    /// State of one analysis, shared between the UI thread and the analysis thread.
    /// </summary>
    public class ProcessingStatus
    {
        /// <summary>
        /// Volatile so a flag written on one thread is seen by a reader on another without a lock.
        /// </summary>
        private volatile bool _processing;
        private volatile bool _cancellationPending;

        public event EventHandler<ProgressEventArgs> ProgressUpdated;

        public bool Processing
        {
            get { return _processing; }
            set { _processing = value; }
        }

        public bool CancellationPending
        {
            get { return _cancellationPending; }
            set { _cancellationPending = value; }
        }

        public void ReportProgress(string message)
        {
            // With no subscriber the message is dropped; ?. reads the event field once, so a
            // handler removed in between causes no null call.
            ProgressUpdated?.Invoke(this, new ProgressEventArgs { ProgressMessage = message });
        }

        public class ProgressEventArgs : EventArgs
        {
            public string ProgressMessage { get; set; }
        }
    }
}
