// Stand-in for the exam server's shared contracts (SharedNetExam.WCF.Events): written from the client's calls.
using System;
using System.Runtime.Serialization;

namespace SharedNetExam.WCF.Events
{
    /// <summary> An event the server queues for a workplace; GetEvents hands them on. </summary>
    [DataContract]
    [KnownType(typeof(AssignStudentEvent)), KnownType(typeof(CloseClientAppEvent)), KnownType(typeof(SwitchPCOffEvent))]
    [KnownType(typeof(InterruptExamEvent)), KnownType(typeof(SessionFinishedEvent)), KnownType(typeof(UpdateTimerEvent))]
    public class EventBase
    {
    }

    [DataContract]
    public class AssignStudentEvent : EventBase
    {
        [DataMember] public ClientInfo Student { get; set; }
    }

    [DataContract]
    public class CloseClientAppEvent : EventBase
    {
    }

    [DataContract]
    public class SwitchPCOffEvent : EventBase
    {
    }

    [DataContract]
    public class InterruptExamEvent : EventBase
    {
        [DataMember] public bool Force { get; set; }
    }

    [DataContract]
    public class SessionFinishedEvent : EventBase
    {
    }

    [DataContract]
    public class UpdateTimerEvent : EventBase
    {
        [DataMember] public TimeSpan Timeout { get; set; }
    }
}
