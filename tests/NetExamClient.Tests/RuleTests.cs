/*
 * Checks the lesson rules underneath the workflows against a running server process: each test
 * builds an Exam, which starts the server and registers the workplace, then drives the lesson
 * service and the client directly. Exam.Mark sets the answers of the ticket's four questions, and
 * LoadTicket or StartExam first bring the lesson to ProcessingTicket. Exam's Dispose closes the
 * client, kills the server and closes leftover view models, so every step has to stay inside its
 * using block. Test parallelization is off for the assembly, because the tests share
 * ServiceLocator.Default and TestSettings.Stored.
 */
using System;
using System.Linq;
using NetExamClient.Service;
using NetExamClient.ViewModels;
using SharedNetExam.Legacy;
using SharedNetExam.WCF;
using Xunit;

namespace NetExamClient.Tests
{
    /// <summary> The rules the workflows rest on. </summary>
    public class RuleTests
    {
        [Fact]
        public void LessonCountsTheErrorsByProcedure()
        {
            using (var exam = new Exam())
            {
                // LoadTicket leaves the lesson in ProcessingTicket with the ticket loaded, which
                // CanNext, IsEnd and IsCorrect then read.
                exam.LoadTicket();
                var lesson = (LessonService)exam.Lesson;
                var clientInfo = exam.Client.ClientInfo;
                // With answering-all switched off, CanNext depends on the errors; the end of this
                // test switches it back on.
                clientInfo.AllowAnswerAllQuestion = false;

                // Mark(1) answers question 0 right and leaves questions 1 to 3 untouched, so going
                // on is allowed but the lesson is neither ended nor correct.
                exam.Mark(1);
                Assert.True(lesson.CanNext());
                Assert.False(lesson.IsEnd());
                Assert.False(lesson.IsCorrect);
                // With all four marked right, IsEnd and IsCorrect both hold.
                exam.Mark(4);
                Assert.True(lesson.IsEnd());
                Assert.True(lesson.IsCorrect);

                // Urban: two errors pass only in two blocks, and the result needs none.
                exam.Mark(4, 0, 2);
                // Errors in questions 0 and 2 fall in two different blocks, so CanNext holds while
                // IsCorrect does not.
                Assert.True(lesson.CanNext());
                Assert.False(lesson.IsCorrect);
                // Questions 0 and 1 share a block, so two errors there stop the lesson, and so do
                // three errors.
                exam.Mark(4, 0, 1);
                Assert.False(lesson.CanNext());
                exam.Mark(4, 0, 1, 2);
                Assert.False(lesson.CanNext());

                // Other procedures allow the server's error count.
                clientInfo.TestProcedure = ETestProcedures.Pdd;
                // With ErrorCount 1 under Pdd, one wrong answer (question 0) still counts as
                // correct, and a second both stops and fails the lesson.
                clientInfo.ErrorCount = 1;
                exam.Mark(4, 0);
                Assert.True(lesson.CanNext());
                Assert.True(lesson.IsCorrect);
                exam.Mark(4, 0, 1);
                Assert.False(lesson.CanNext());
                Assert.False(lesson.IsCorrect);

                // Switching answering-all back on lets the examinee go on with the same two
                // errors.
                clientInfo.AllowAnswerAllQuestion = true;
                Assert.True(lesson.CanNext());
            }
        }

        [Fact]
        public void BonusRoundFollowsOneErrorOrTwoInTwoBlocks()
        {
            using (var exam = new Exam())
            {
                exam.LoadTicket();
                exam.Client.ClientInfo.AllowAnswerAllQuestion = false;
                // Each case gives the wrong questions, the expected status and the bonus blocks;
                // for example, errors in 0 and 2 give TryMore with blocks 1 and 2, while errors in
                // 0 and 1, which share a block, give Fail.
                foreach (var (wrong, status, blocks) in new[]
                         {
                             (new[] {2}, ELessonStatus.TryMore, new[] {2}),
                             (new[] {0, 2}, ELessonStatus.TryMore, new[] {1, 2}),
                             (new[] {0, 1}, ELessonStatus.Fail, new int[0]),
                             (new[] {0, 1, 2}, ELessonStatus.Fail, new int[0])
                         })
                {
                    // The lesson follows the server status, so None and then ProcessingTicket
                    // return it to answering after the previous case ended in TryMore or Fail.
                    exam.Client.SetClientStatus(ClientTestingStatus.None);
                    exam.Client.SetClientStatus(ClientTestingStatus.ProcessingTicket);
                    exam.Mark(4, wrong);

                    // ValidateLesson sets the status from the marked answers, and on TryMore the
                    // test expects BonusBlocks to list the blocks with errors.
                    exam.Lesson.ValidateLesson();

                    Assert.Equal(status, exam.Lesson.Status);
                    // For Fail cases the Where yields nothing, so the empty expectation matches
                    // and BonusBlocks is only compared when a bonus round follows.
                    Assert.Equal(blocks, ((LessonService)exam.Lesson).BonusBlocks.Where(_ => status == ELessonStatus.TryMore));
                }
            }
        }

        [Fact]
        public void LessonStatusFollowsTheServerStatus()
        {
            using (var exam = new Exam())
            {
                exam.LoadTicket();
                // The bonus ticket is requested before the loop, so the 10-minute TimeOut read
                // after it is the bonus round's time.
                exam.Client.RequestBonusTicket();
                foreach (var (status, expected) in new[]
                         {
                             (ClientTestingStatus.WaitIsItYou, ELessonStatus.WaitIsItYou),
                             (ClientTestingStatus.ViewInfo, ELessonStatus.ViewInfo),
                             (ClientTestingStatus.ProcessingBonusTicket, ELessonStatus.ProcessingTicketBonus),
                             (ClientTestingStatus.Success, ELessonStatus.Success),
                             (ClientTestingStatus.TryMore, ELessonStatus.Success),
                             (ClientTestingStatus.ViewErrors, ELessonStatus.ViewErrors),
                             (ClientTestingStatus.Fail, ELessonStatus.Fail),
                             (ClientTestingStatus.None, ELessonStatus.None),
                             (ClientTestingStatus.ProcessingTicket, ELessonStatus.ProcessingTicket)
                         })
                {
                    // Each server status maps to one lesson status; while no bonus round is
                    // pending, the server's TryMore shows as Success.
                    exam.Client.SetClientStatus(status);
                    Assert.Equal(expected, exam.Lesson.Status);
                }
                Assert.Equal(TimeSpan.FromMinutes(10), exam.Lesson.TimeOut);

                // While a bonus round is pending, the server's statuses show it, but for None and the bonus ticket.
                exam.Client.ClientInfo.AllowAnswerAllQuestion = false;
                // One error in question 0 makes ValidateLesson leave a bonus round pending, so the
                // server's Fail that follows still shows as TryMore.
                exam.Mark(4, 0);
                exam.Lesson.ValidateLesson();
                exam.Client.SetClientStatus(ClientTestingStatus.Fail);
                Assert.Equal(ELessonStatus.TryMore, exam.Lesson.Status);
                // The list's «Продолжить» asks for the bonus ticket.
                exam.Lesson.ShowResultOrContinueExam();
                Assert.Equal(ELessonStatus.ProcessingTicketBonus, exam.Lesson.Status);
            }
        }

        [Fact]
        public void QuestionSelectsOneAnswerNavigatesAndCounts()
        {
            using (var exam = new Exam())
            {
                // StartExam leaves question 0 current and the lesson in ProcessingTicket.
                var questionsList = exam.StartExam();
                var first = questionsList.Questions[0];
                var last = questionsList.Questions[3];

                // Selecting answer 2 and then answer 1 keeps only the last choice; answer 1 is the
                // correct one, so the question counts as answered and right.
                first.SelectAnswer2Command.Execute();
                first.SelectAnswer1Command.Execute();
                Assert.Equal(new[] {true, false, false}, first.Answers.Select(a => a.IsUserSelected));
                Assert.True(first.IsAnswered);
                Assert.True(first.IsAnswerCorrect);
                Assert.Equal(3, questionsList.NotAnsweredCount);
                // The question has three answers, so there is no fourth key to press.
                Assert.False(first.SelectAnswer4Command.CanExecute());

                // CloseQuestion clears the selection, and the unanswered count goes back to four.
                first.CloseQuestion();
                Assert.False(first.IsAnswered);
                Assert.Equal(new[] {false, false, false}, first.Answers.Select(a => a.IsUserSelected));
                Assert.Equal(4, questionsList.NotAnsweredCount);

                // Question 0 has no previous question.
                Assert.False(first.GoToPreviousQuestionCommand.CanExecute());
                Assert.True(first.GoToNextQuestionCommand.CanExecute());
                // The server is told which question is viewed (the main window's page switch then fails on Mono).
                Assert.Throws<NullReferenceException>(() => first.GoToNextQuestionCommand.Execute());
                exam.Logged($"SetViewQuestion q{questionsList.Questions[1].QuestionContract.Num} bonus=False True");
                // The last of the four questions has no next one.
                Assert.False(last.GoToNextQuestionCommand.CanExecute());
                // With all four answered, the test expects question 0's Next and first-unanswered
                // commands to be off and its list command on.
                exam.Mark(4);
                Assert.False(first.GoToNextQuestionCommand.CanExecute());
                Assert.False(first.GoToFirstUnansweredQuestionCommand.CanExecute());
                Assert.True(first.GoToQuestionListCommand.CanExecute());
            }
        }

        [Fact]
        public void InfoFilesFollowTheProcedure()
        {
            var files = new InfoFileService();
            // The second argument chooses between two pages for one procedure: for Old, true gives
            // Exam.html and false gives Old.html.
            Assert.Equal("Exam.html", files.GetFileName(ETestProcedures.Old, true));
            Assert.Equal("Old.html", files.GetFileName(ETestProcedures.Old, false));
            Assert.Equal("New.html", files.GetFileName(ETestProcedures.New, false));
            Assert.Equal("Custom.html", files.GetFileName(ETestProcedures.Landing, false));
            Assert.Equal("InnerExamNew.html", files.GetFileName(ETestProcedures.Pdd, true));
            // The plain service throws for Weltetor, while WeltetorInfoFileService names a page
            // for it.
            Assert.Throws<IndexOutOfRangeException>(() => files.GetFileName(ETestProcedures.Weltetor, true));
            Assert.Equal("BlueStyle.Weltetor_Exam.html", new WeltetorInfoFileService().GetFileName(ETestProcedures.Weltetor, true));
        }

        [Fact]
        public void RegistrationWaitsWhileAnotherPcHoldsTheWorkplace()
        {
            // The workplace is not registered at start, so another channel can take workplace 1
            // first.
            using (var exam = new Exam(register: false))
            {
                // A second WCF channel to the server plays the other PC over net.tcp on the exam's
                // port.
                var other = new System.ServiceModel.ChannelFactory<INetExamService>(SharedNetExam.SrvParams.SrvBinding,
                    new System.ServiceModel.EndpointAddress($"net.tcp://localhost:{exam.Port}/NetExamService")).CreateChannel();
                // Initialize returns true, and the other PC now holds workplace 1.
                Assert.True(other.Initialize("1", "another pc"));
                var registered = false;
                exam.Client.Registered += () => registered = true;

                exam.Client.Connect();
                exam.Logged("Initialize");
                // The server has seen the client's Initialize, yet for 1.5 seconds Registered must
                // not fire.
                System.Threading.Thread.Sleep(1500);
                Assert.False(registered);

                // Once the other PC unregisters, the client's registration goes through within
                // Until's 20 seconds.
                other.Unregister("1");
                exam.Until(() => registered);
                ((System.ServiceModel.ICommunicationObject)other).Close();
            }
        }
    }
}
