// Stand-in for the exam server's shared contracts (SharedNetExam.WCF): written from the client's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using SharedNetExam.Legacy;
using SharedNetExam.WCF.Events;

namespace SharedNetExam.WCF
{
    [ServiceContract]
    public interface INetExamService
    {
        [OperationContract, FaultContract(typeof(ExceptionDetail))]
        bool Initialize(string computerName, string pcUniqueId);

        [OperationContract, FaultContract(typeof(ExceptionDetail))]
        bool CanInitialize(string computerName, string pcUniqueId);

        [OperationContract]
        void ItIsMe(ClientInfo clientInfo);

        [OperationContract]
        void Unregister(string id);

        [OperationContract]
        void Reregister(string id);

        [OperationContract]
        void SendUserAnswer(string id, int questionNum, bool isBonus, IEnumerable<AnswerContract> answers);

        [OperationContract]
        void SendActiveBonusBlock(string id, List<int> blocks);

        [OperationContract]
        void SendClientStatus(string id, ClientTestingStatus status);

        [OperationContract]
        void SetViewQuestion(string id, Guid questionId, int questionNum, bool isBonus, bool value);

        [OperationContract]
        void ResetTimer(string id);

        [OperationContract]
        void Ping();

        DateTime ServerTime { [OperationContract] get; }

        [OperationContract, FaultContract(typeof(Exceptions.ClientNotRegisteredException))]
        EventBase[] GetEvents(string id);

        [OperationContract]
        EServerVersion GetServerVersion();

        [OperationContract]
        TicketDetails GetTicketDetails(string id);

        [OperationContract]
        TicketContract GetTicket(string id);

        [OperationContract]
        TicketContract GetRandomTicket(string id);

        [OperationContract]
        TicketContract GetBonusTicket(string id);

        [OperationContract]
        string GetDBPasswd();

        [OperationContract]
        List<ImageContract> GetImages(string id, bool bonusTicket);

        [OperationContract]
        List<Guid> GetImagesHashes(string id, bool bonusTicket);

        [OperationContract]
        List<ImageContract> GetImage(Guid[] guids, bool bonusTicket);

        [OperationContract]
        List<ImageContract> GetImagesByHash(Guid[] imageHashes);
    }

    /// <summary> Status of a workplace as the server sees it. </summary>
    public enum ClientTestingStatus
    {
        None,
        WaitIsItYou,
        ViewInfo,
        ProcessingTicket,
        ProcessingBonusTicket,
        TryMore,
        Success,
        Fail,
        ViewErrors
    }

    /// <summary> The examinee assigned to a workplace and the rules of the exam. </summary>
    [DataContract]
    public class ClientInfo
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public DateTime? Birthday { get; set; }
        [DataMember] public string CategoryName { get; set; }
        [DataMember] public string InspectorName { get; set; }
        [DataMember] public string TestName { get; set; }
        [DataMember] public ETestProcedures TestProcedure { get; set; }
        [DataMember] public TimeSpan TimeOut { get; set; }
        [DataMember] public int ErrorCount { get; set; }
        [DataMember] public bool IsExam { get; set; }
        [DataMember] public bool ShowErrors { get; set; }
        [DataMember] public bool IsCanNewTicket { get; set; }
        [DataMember] public bool AllowAnswerAllQuestion { get; set; }
        [DataMember] public bool ExplicitTicketMode { get; set; }
        /// <summary> The examinee's answer on the confirmation page. </summary>
        [DataMember] public bool IsOk { get; set; }
    }

    [DataContract]
    public class TicketContract
    {
        [DataMember] public List<QuestionContract> Questions { get; set; } = new List<QuestionContract>();
    }

    [DataContract]
    public class QuestionContract
    {
        [DataMember] public Guid ID { get; set; }
        [DataMember] public int Num { get; set; }
        [DataMember] public int TicketNum { get; set; }
        [DataMember] public int BlockNum { get; set; }
        [DataMember] public string QuestionText { get; set; }
        [DataMember] public string Comments { get; set; }
        [DataMember] public Guid ImageId { get; set; }
        [DataMember] public List<AnswerContract> Answers { get; set; } = new List<AnswerContract>();

        /// <summary> An answer is selected. </summary>
        public bool IsAnswered => Answers.Any(a => a.IsUserSelected);

        /// <summary> Answered, and the selected answers are exactly the correct ones. </summary>
        public bool IsAnswerCorrect => IsAnswered && Answers.All(a => a.IsUserSelected == a.IsCorrect);
    }

    [DataContract]
    public class AnswerContract
    {
        [DataMember] public int Num { get; set; }
        [DataMember] public string Text { get; set; }
        [DataMember] public bool IsCorrect { get; set; }
        [DataMember] public bool IsUserSelected { get; set; }
    }

    [DataContract]
    public class ImageContract
    {
        [DataMember] public Guid ID { get; set; }
        [DataMember] public byte[] Data { get; set; }
    }
}

namespace SharedNetExam.WCF.Exceptions
{
    /// <summary> Fault detail: the workplace asked for its events without being registered. </summary>
    [DataContract]
    public class ClientNotRegisteredException
    {
    }
}
