using SharedNetExam.Legacy;

namespace NetExamClient.Service
{
    /// <summary>
    ///     Имя файла инструкции для процедуры тестирования
    /// </summary>
    public interface IInfoFileService
    {
        string GetFileName(ETestProcedures testProcedure, bool isExam);
    }
}
