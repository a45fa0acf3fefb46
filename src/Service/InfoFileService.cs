/*
 * Maps a test procedure to the file name of its HTML info page. For the New and Old procedures
 * outside an exam, it picks a separate methodic page instead.
 */
using SharedNetExam.Legacy;

namespace NetExamClient.Service
{
    public class InfoFileService : IInfoFileService
    {
        #region Fields

        /// <summary>
        /// The enum's integer value indexes this array, so entries must stay in enum order. Any
        /// value outside 0–6 throws IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] FileNames = new string[]
            {
                "Exam.html",
                "Exam.html",
                "DOPOG.html",
                "Custom.html",
                "Custom.html",
                "InnerExamOld.html",
                "InnerExamNew.html"
            };

        private static readonly string[] MethodicFileNames = new string[]
                                                                 {
                                                                     "Old.html",
                                                                     "New.html"
                                                                 };

        #endregion

        #region IInfoFileService Members

        public string GetFileName(ETestProcedures testProcedure, bool isExam)
        {
            var fileName = FileNames[(int)testProcedure];
            if (!isExam && (testProcedure == ETestProcedures.New || testProcedure == ETestProcedures.Old))
            {
                // The same integer value indexes this two-entry array, so it only works if New and
                // Old are 0 or 1.
                fileName = MethodicFileNames[(int)testProcedure];
            }

            return fileName;
        }

        #endregion
    }
}
