// Stand-in for the exam server's shared contracts (SharedNetExam.Legacy): written from the client's calls.
namespace SharedNetExam.Legacy
{
    /// <summary>
    /// Test procedures. InfoFileService indexes its file names by the integer value, so the first
    /// seven keep that order: Old, New, then DOPOG, two custom pages and the two inner exams.
    /// </summary>
    public enum ETestProcedures
    {
        Old,
        New,
        Professional,
        Urban,
        Landing,
        Примэтап,
        Pdd,
        Bonus,
        Ticket,
        TicketSKSAndTicketTrawl,
        TicketSrcb,
        Weltetor,
        Билеты,
        НеСтабильные,
        Проф_отбор,
        Пример,
        Тренировка
    }

    public enum ETestTypes
    {
        MyTests,
        Internal,
        Tickets,
        Themes
    }
}
