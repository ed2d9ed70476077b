/*
 * Carries one progress report to event handlers: a free-form detail string, a completion
 * percentage and the caller's state object. The values are set once in the constructor and exposed
 * through read-only properties, so a handler sees exactly what the reporter passed.
 */
using System;
using System.Security.Permissions;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Implements the EventArgs class for events happen during the scan.
    /// </summary>
    [Serializable]
    [HostProtection(SecurityAction.LinkDemand, SharedState = true)]
    public class ACLMProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// This field is not readonly, unlike the other two, yet nothing in the class assigns it
        /// after the constructor, so it never changes once the object is built.
        /// </summary>
        private string aclmEventDetails;
        private readonly int progressPercentage;
        private readonly object userState;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aclmEventDetails">A string encapsulating ACLM event details</param>
        /// <param name="progressPercentage">the percentage of completed work.</param>
        /// <param name="userState">a user-defined object.</param>
        public ACLMProgressChangedEventArgs(string aclmEventDetails, int progressPercentage, object userState)
        {
            this.aclmEventDetails = aclmEventDetails;
            // The value is stored as given with no range check, so keeping it within the 0 to 100
            // range described on the property is up to the caller.
            this.progressPercentage = progressPercentage;
            this.userState = userState;
        }

        /// <summary>
        /// Gets the ACLM event details
        /// </summary>
        public string ACLMEventDetails
        {
            get
            {
                return aclmEventDetails;
            }
        }

        /// <summary>
        /// The percentage of the asynchronous task already completed—from 0, which means 
        /// 0 percent is completed, to 100, which means 100 percent. 
        /// </summary>
        public int ProgressPercentage
        {
            get
            {
                return progressPercentage;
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
