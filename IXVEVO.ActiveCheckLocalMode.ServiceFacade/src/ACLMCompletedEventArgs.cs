/*
 * Carries the outcome of a finished asynchronous operation to event handlers: the exception it
 * ended with, if any, whether it was cancelled, and the caller's state object. All three are fixed
 * in the constructor and only read afterwards. A derived class can turn a stored error back into a
 * throw before it hands out results.
 */
using System;
using System.Security.Permissions;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Implements the EventArgs class for events that only need to 
    /// report when they are finished and if an exception occurred.
    /// </summary>
    [Serializable]
    [HostProtection(SecurityAction.LinkDemand, SharedState = true)]
    public class ACLMCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Null means the operation finished without an error; both the Error property and the
        /// protected check below read this field.
        /// </summary>
        private readonly Exception error;
        private readonly bool cancelled;
        private readonly object userState;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="error">Any error that occurred during RunAsync().</param>
        /// <param name="cancelled">Whether the scan was cancelled.</param>
        /// <param name="userState">A user-defined object.</param>
        public ACLMCompletedEventArgs(Exception error, bool cancelled, object userState)
        {
            this.error = error;
            this.cancelled = cancelled;
            this.userState = userState;
        }

        /// <summary>
        /// Raises the exception if error is not null
        /// </summary>
        protected void RaisedExceptionIfNecessary()
        {
            // Derived classes call this before returning a result, so a failed run surfaces as the
            // stored exception rather than a default value; because the existing object is thrown
            // again, its stack trace restarts at this point.
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Gets the error that occurred during RunAsync()
        /// </summary>
        public Exception Error
        {
            get
            {
                return error;
            }
        }
        /// <summary>
        /// Gets whether the scan was cancelled.
        /// </summary>
        public bool Cancelled
        {
            get
            {
                return cancelled;
            }
        }

        /// <summary>
        /// Gets a user-defined object.
        /// </summary>
        public object UserState
        {
            get
            {
                return userState;
            }
        }
    }
}
