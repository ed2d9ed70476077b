/*
 * Declares the exception types the service facade raises for its failure cases: a second
 * concurrent local-mode run, failures reported under the names HPAsset and HPDObject, a failed
 * initialization and a failed update scan. Each type is sealed, marked serializable and offers the
 * usual constructors taking no message, a message, or a message plus an inner exception. The inner
 * form keeps the low-level cause, as the HPAsset methods do when they turn any launch or wait
 * failure into HPAssetFailedException. No type adds fields or behavior beyond Exception.
 */
using System;
using System.Runtime.Serialization;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Define the ACLMAlreadyRunningException. This kind of exception 
    /// will be throw out when user try to launch more than one local 
    /// mode execution process on a machine.
    /// </summary>
    [Serializable]
    public sealed class ACLMAlreadyRunningException : Exception
    {
        /// <summary>
        /// This is the deserialization entry point a serializable exception needs. It is private
        /// because the class is sealed, and the formatter reaches it by reflection to restore the
        /// message and inner exception from SerializationInfo.
        /// </summary>
        private ACLMAlreadyRunningException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        public ACLMAlreadyRunningException(String message) : base(message) { }

        /// <summary>
        ///Default constructor.
        /// </summary>
        public ACLMAlreadyRunningException() : base () {}


        /// <summary>
        /// Constructor to hold a reference to innerException.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        /// <param name="innerException">An inner Exception</param>
        public ACLMAlreadyRunningException(String message, Exception innerException) : base (message, innerException) {}
    }

    /// <summary>
    /// Define the HPAssetFailedException. This kind of exception will 
    /// be throw out when HPAsset fails to complete the task to do.
    /// </summary>
    [Serializable]
    public sealed class HPAssetFailedException : Exception
    {
        /// <summary>
        /// Restores the exception during deserialization. The HPAsset methods throw this type with
        /// the original failure as the inner exception, and that inner exception is part of the
        /// base state rebuilt here.
        /// </summary>
        private HPAssetFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        public HPAssetFailedException(String message): base(message) { }

        /// <summary>
        ///Default constructor.
        /// </summary>
        public HPAssetFailedException() : base() { }

        /// <summary>
        /// Constructor to hold a reference to innerException.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        /// <param name="innerException">An inner Exception</param>
        public HPAssetFailedException(String message, Exception innerException) : base (message, innerException) {}
    }

    /// <summary>
    /// Define the HPDObjectFailedException. This kind of exception 
    /// will be throw out when HPDObject fails to complete the task to do.
    /// </summary>
    [Serializable]
    public sealed class HPDObjectFailedException : Exception
    {
        /// <summary>
        /// This is the same deserialization constructor as the other types here; without it,
        /// rebuilding a serialized HPDObjectFailedException would fail with a
        /// SerializationException.
        /// </summary>
        private HPDObjectFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        public HPDObjectFailedException(String message) : base(message) { }

        /// <summary>
        ///Default constructor.
        /// </summary>
        public HPDObjectFailedException() : base() { }

        /// <summary>
        /// Constructor to hold a reference to innerException.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        /// <param name="innerException">An inner Exception</param>
        public HPDObjectFailedException(String message, Exception innerException) : base (message, innerException) {}
    }

    /// <summary>
    /// Define the InitializationException. This kind of exception will be 
    /// throw out when ACLMServiceProxy fails to complete the initialization work.
    /// </summary>
    [Serializable]
    public sealed class InitializationException : Exception
    {
        /// <summary>
        /// Only the runtime serializer uses this constructor to rebuild the exception; private
        /// access keeps it out of normal construction while still fitting the serialization pattern
        /// of Exception.
        /// </summary>
        private InitializationException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        public InitializationException(String message) : base(message) { }

        /// <summary>
        ///Default constructor.
        /// </summary>
        public InitializationException() : base() { }

        /// <summary>
        /// Constructor to hold a reference to innerException.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        /// <param name="innerException">An inner Exception</param>
        public InitializationException(String message, Exception innerException) : base (message, innerException) {}
    }

    /// <summary>
    /// Define the UpdatingFailedException. This kind of exception will 
    /// be throw out when HP_Update fails to complete scan work.
    /// </summary>
    [Serializable]
    public sealed class UpdatingFailedException : Exception
    {
        /// <summary>
        /// Rebuilds the exception from serialized data so it can cross an AppDomain or remoting
        /// boundary; Exception.GetObjectData writes everything read here, and no override is needed
        /// because the type adds no state.
        /// </summary>
        private UpdatingFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        public UpdatingFailedException(String message) : base(message) { }

        /// <summary>
        ///Default constructor.
        /// </summary>
        public UpdatingFailedException() : base() { }

        /// <summary>
        /// Constructor to hold a reference to innerException.
        /// </summary>
        /// <param name="message">A string holding the message</param>
        /// <param name="innerException">An inner Exception</param>
        public UpdatingFailedException(String message, Exception innerException) : base (message, innerException) {}
    }
}
