// Stand-in for the exam server's shared contracts (SharedNetExam): written from the client's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using SharedNetExam.Legacy;

namespace SharedNetExam
{
    public enum EServerVersion
    {
        ABCD,
        GTSRB,
        WELTETOR
    }

    /// <summary> One block of a ticket: a test of a ship type or of a region. </summary>
    [DataContract]
    public class WeltetorBlockContract
    {
        [DataMember] public string TestName { get; set; }
        [DataMember] public string CategoryName { get; set; }
        [DataMember] public string SubsectionName { get; set; }
        [DataMember] public bool IsRegion { get; set; }
    }

    [DataContract]
    public class TicketDetails
    {
        [DataMember] public IList<WeltetorBlockContract> BlockList { get; set; } = new List<WeltetorBlockContract>();
    }

    /// <summary> Splits a ticket's blocks into ship-type names and region names. </summary>
    public static class DivideWeltetorBlocksName
    {
        public static (string ShipTypes, string Regions) DivideBlocksNameBySubsectionNameList(IList<WeltetorBlockContract> blocks)
            => Divide(blocks, b => b.SubsectionName);

        public static (string ShipTypes, string Regions) DivideBlocksNameByCategories(IList<WeltetorBlockContract> blocks)
            => Divide(blocks, b => b.CategoryName);

        private static (string, string) Divide(IList<WeltetorBlockContract> blocks, Func<WeltetorBlockContract, string> name)
        {
            string Join(bool isRegion) => string.Join(", ", (blocks ?? new List<WeltetorBlockContract>())
                .Where(b => b.IsRegion == isRegion).Select(name).Where(n => !string.IsNullOrEmpty(n)).Distinct());
            return (Join(false), Join(true));
        }
    }

    public static class TestProcedureUtil
    {
        public static readonly IDictionary<ETestProcedures, ETestTypes> TestProcedureToTestTypeDictionary =
            new Dictionary<ETestProcedures, ETestTypes>
            {
                {ETestProcedures.Old, ETestTypes.Tickets},
                {ETestProcedures.New, ETestTypes.Tickets},
                {ETestProcedures.Professional, ETestTypes.Themes},
                {ETestProcedures.Urban, ETestTypes.Tickets},
                {ETestProcedures.Landing, ETestTypes.Tickets},
                {ETestProcedures.Примэтап, ETestTypes.Internal},
                {ETestProcedures.Pdd, ETestTypes.Internal},
                {ETestProcedures.Bonus, ETestTypes.Tickets},
                {ETestProcedures.Ticket, ETestTypes.Tickets},
                {ETestProcedures.TicketSKSAndTicketTrawl, ETestTypes.Tickets},
                {ETestProcedures.TicketSrcb, ETestTypes.Tickets},
                {ETestProcedures.Weltetor, ETestTypes.Themes},
                {ETestProcedures.Билеты, ETestTypes.Tickets},
                {ETestProcedures.НеСтабильные, ETestTypes.MyTests},
                {ETestProcedures.Проф_отбор, ETestTypes.Themes},
                {ETestProcedures.Пример, ETestTypes.MyTests},
                {ETestProcedures.Тренировка, ETestTypes.MyTests},
            };
    }

    /// <summary> Connection parameters that the server and its clients share. </summary>
    public static class SrvParams
    {
        public static NetTcpBinding SrvBinding => new NetTcpBinding(SecurityMode.None)
        {
            MaxReceivedMessageSize = 64 * 1024 * 1024,
            MaxBufferSize = 64 * 1024 * 1024,
            ReaderQuotas = { MaxArrayLength = 64 * 1024 * 1024, MaxStringContentLength = 64 * 1024 * 1024 }
        };
    }
}
