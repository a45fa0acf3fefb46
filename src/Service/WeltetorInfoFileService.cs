using SharedNetExam.Legacy;

namespace NetExamClient.Service
{
    public class WeltetorInfoFileService : IInfoFileService
    {
        public string GetFileName(ETestProcedures testProcedure, bool isExam)
        {
            var extend = isExam ? "_Exam" : string.Empty;
            // The test procedure is ignored, so every procedure gets the same page. For a theme
            // named T this gives "T.Weltetor_Exam.html" in an exam and "T.Weltetor.html" in
            // practice.
            return Forward.NetExam.Common.CommonConfiguration.ThemeStyleName + ".Weltetor" + extend + ".html";
        }
    }
}
