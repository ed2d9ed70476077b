using System;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// A detection run: Detect runs it to the end, raising DetectProgressChanged on the way and
    /// DetectCompleted once it is over.
    /// </summary>
    public interface IDetect
    {
        event EventHandler<ACLMProgressChangedEventArgs> DetectProgressChanged;
        event EventHandler<ACLMCompletedEventArgs> DetectCompleted;
        void Detect();
    }
}
