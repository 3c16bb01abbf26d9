using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;

namespace NorriRix
{
    /// <summary>
    /// Carries the single line read from one client connection. Message is null if the client
    /// closed the pipe before writing a line, because ReadLine returns null at end of stream.
    /// </summary>
    public class NamedPipeSingletonMessageArgs : EventArgs
    {
        public string Message;
    }

    /// <summary>
    /// Single-instance guard for one logon session. Whichever process creates the named mutex first
    /// becomes the owner and listens on a named pipe. Later launches send it one-line messages.
    /// Both names come from the same string, so a client finds the pipe from the app name alone.
    /// </summary>
    class NamedPipeSingleton : IDisposable
    {
        #region Fields
        string _pipeName;
        Mutex _mutex;
        NamedPipeServerStream _server;
        bool _isOwner = false;
        volatile bool _disposed = false;
        private static readonly string _logContext = "NamedPipeSingleton";

        #endregion //Fields

        #region Public static properties

        public static NorriRix.ActiveDirectory.Logging Log { get; } = new NorriRix.ActiveDirectory.Logging();

        #endregion //Public static properties

        #region Events

        public event EventHandler<NamedPipeSingletonMessageArgs> MessageReceived;

        #endregion //Events

        #region Constructor

        /// <summary>
        /// Creates a new instance of the Named Pipe Singleton, which
        /// can be used to manage single-instance applications that may
        /// want to receive messages from subsequently executed instances.
        /// </summary>
        /// <param name="appName">The name of the application, which will be used in the named pipe.</param>
        public NamedPipeSingleton(string appName)
        {
            // The session id scopes the pipe to one logon session, so two users on the same
            // machine each get their own owner. For example, appName "X" in session 2 makes the
            // name end in "_X_2_Pipe".
            this._pipeName 
                = String.Format(
                    "ValteMex_Singleton_{0}_{1}_Pipe", 
                    appName, 
                    Process.GetCurrentProcess().SessionId
                  );
        }

        #endregion //Constructor

        #region Public methods
        
        /// <summary>
        /// Starts the singleton server for the calling application, which will
        /// subsequently expose a named pipe that other executions of the calling
        /// application can communicate with.
        /// </summary>
        /// <returns>true if the calling instance is the singleton process; false if another instance is already the singleton.</returns>
        public bool StartServer()
        {
            // A repeat call returns true without creating a second mutex or a second listener.
            if (this._isOwner)
            {
                //Already the singleton, and already running the server.
                //thus we don't need to do anything.
                return true;
            }
            
            //We're a candidate process to be the singleton, so try to get that role
            //by creating a system-wide Mutex.
            this._mutex = new Mutex(
                false, 
                "Local\\" + _pipeName,
                out this._isOwner
              );
            
            // The "Local\" prefix puts the mutex in the session namespace, which matches the
            // per-session pipe name. The field keeps the handle alive for as long as this object
            // exists.
            if(!_isOwner)
            {
                //Someone already got the Mutex, thus they're the server, and
                //we're a client. Exit.
                return false;
            }
            else
            {
                //Create async listener for named pipe, and return (don't block).
                this.BeginWaitForConnection();
            }
            
            //We are the singleton. (And we don't need to release the mutex, as
            //the .NET runtime will handle that when our AppDomain is torn down.)
            return true;
        }

        /// <summary>
        /// Returns a boolean value indicating whether or not the calling instance of the application is the singleton application
        /// (that is, the "initial" execution).
        /// </summary>
        public bool IsSingletonOwner()
        {
            return this._isOwner;
        }

        /// <summary>
        /// Conveys a message <paramref name="msg"/> to the singleton
        /// </summary>
        public bool SendSingletonMessage(string msg)
        {
            try
            {
                // At Identification level the server can learn the client's identity but cannot
                // act as the client.
                using ( var client
                    = new NamedPipeClientStream(".", _pipeName, 
                          PipeDirection.Out, PipeOptions.None, 
                          TokenImpersonationLevel.Identification) )
                {
                    // Waits at most 250 ms for the server pipe. On timeout the exception is logged
                    // below and false is returned.
                    client.Connect(250);
                    using ( var writer = new StreamWriter(client) )
                    {
                        writer.AutoFlush = true;
                        writer.WriteLine(msg);
                        // Blocks until the owner has read everything written, so disposing the
                        // client does not cut the line off.
                        client.WaitForPipeDrain();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(_logContext, "Error sending message to singleton. {0}", e);
                return false;
            }
        }

        #endregion //Public methods

        #region Private methods

        /// <summary>
        /// Allows the named pipe component to start asynchronously waiting
        /// for a connection.
        /// </summary>
        void BeginWaitForConnection()
        {
            try
            {
                // Allow the owner (e.g. The account this application is running under)
                // read and write access to the pipe
                PipeSecurity ps = new PipeSecurity();
                // Only the owner SID of this process's token gets an allow rule. The explicit
                // security object replaces the default access list.
                ps.SetAccessRule(
                    new PipeAccessRule
                        (
                            WindowsIdentity.GetCurrent().Owner,
                            PipeAccessRights.ReadWrite,
                            AccessControlType.Allow
                        )
                );            
            
                // Only one server instance exists at a time, and a new one is created after each
                // message. Buffer sizes of 0 leave the sizes to the system. Asynchronous mode is
                // required for BeginWaitForConnection.
                NamedPipeServerStream svr 
                    = new NamedPipeServerStream(
                      this._pipeName, 
                      PipeDirection.In, 
                      1, 
                      PipeTransmissionMode.Byte, 
                      PipeOptions.Asynchronous, 
                      0, 
                      0, 
                      ps);
                  
                // The stream is passed as state so the callback can end the wait on it and dispose
                // it. The field lets Dispose close a listener that is still waiting.
                this._server = svr;
                svr.BeginWaitForConnection(EndWaitForConnection, svr);
            }
            catch (Exception e)
            {
                Log.Error(_logContext, "Error starting async wait for connection. {0}", e);
            }
        }

        /// <summary>
        /// Callback which processes received messages, that occurs in async
        /// </summary>
        void EndWaitForConnection(IAsyncResult iar)
        {
            string msg;
            
            try
            {
                try
                {
                    using ( NamedPipeServerStream svr 
                                = (NamedPipeServerStream)iar.AsyncState )
                    {
                        svr.EndWaitForConnection(iar);
                        
                        using ( var rdr = new StreamReader(svr) )
                        {
                            // Only the first line is kept; anything after it is dropped when the
                            // stream is disposed.
                            msg = rdr.ReadLine();
                        }
                    }
                }
                finally
                {
                    // The next listener starts before the handlers run, so a later launch can
                    // connect while a handler is busy, and also after a failed read, so one bad
                    // client does not stop the owner listening. Only Dispose ends it.
                    if (!this._disposed)
                        this.BeginWaitForConnection();
                }
                
                this.OnMessageReceived(msg);
            }
            catch (Exception e)
            {
                Log.Error(_logContext, "Error processing named pipe message. {0}", e);
            }
        }

        protected virtual void OnMessageReceived(string msg)
        {
            var args = new NamedPipeSingletonMessageArgs { Message = msg };
            
            // Copying to a local means a handler removed on another thread between the check and
            // the call cannot leave a null.
            var h = MessageReceived;
            if (h != null) h(this, args);
        }

        #endregion //Private methods


        #region IDisposable Members

        /// <summary>
        /// Closing the mutex handle removes the name once no handles remain, which lets a later
        /// launch become the owner. A listener that is still waiting is closed too. An instance
        /// that never called StartServer has neither.
        /// </summary>
        public void Dispose()
        {
            this._disposed = true;
            this._server?.Dispose();
            ((IDisposable)this._mutex)?.Dispose();
        }

        #endregion
    }
}
