/*
 * Runs each client workflow end to end. Every test builds an Exam, whose server process serves
 * exam.xml (optionally edited through Student or the root's attributes) and whose service locator
 * joins the client classes. Commands typed on the server's input (assign, timer, interrupt,
 * finish, close) reach the client, and the tests watch the client's events, the lesson status,
 * view model commands and the server's log lines. View models are made through Exam.Create or
 * Resolve before the command that should reach them. StartExam and Answer walk the pages, clearing
 * the list's current question where the main window's hand-over fails on Mono.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using NetExamClient.Models;
using NetExamClient.Service;
using NetExamClient.ViewModels;
using SharedNetExam;
using SharedNetExam.WCF;
using Xunit;

namespace NetExamClient.Tests
{
    /// <summary> One test per workflow of the client, through its classes joined as the program joins them. </summary>
    public class WorkflowTests
    {
        /// <summary>
        /// Sets attributes on the student element under the root that Exam passes to editExam; a
        /// repeated name overwrites the earlier value.
        /// </summary>
        private static void Student(XElement data, params (string Name, string Value)[] attributes)
        {
            foreach (var attribute in attributes) data.Element("student").SetAttributeValue(attribute.Name, attribute.Value);
        }

        [Fact]
        public void RegistersAndReceivesTheStudent()
        {
            using (var exam = new Exam())
            {
                ClientInfo arrived = null;
                // ExecuteIsItYou hands over the ClientInfo that the server's assign sends.
                exam.Client.ExecuteIsItYou += info => arrived = info;

                exam.Command("assign 1");

                exam.Until(() => arrived != null);
                // The unedited exam.xml makes the server report ABCD.
                Assert.Equal(EServerVersion.ABCD, exam.Client.GetServerVersion());
                Assert.Equal("Иванов Иван Иванович", arrived.Name);
                // The event's ClientInfo is the same object the client keeps.
                Assert.Same(arrived, exam.Client.ClientInfo);
                Assert.Equal(ELessonStatus.WaitIsItYou, exam.Lesson.Status);
                // Server log lines carry the workplace number in brackets.
                exam.Logged("[1] Initialize");
                exam.Logged("[1] SendClientStatus WaitIsItYou");
            }
        }

        [Fact]
        public void ConfirmsIdentityOrGoesBack()
        {
            using (var exam = new Exam())
            {
                // The confirmation page is made before assign, so it receives the student.
                var isItYou = exam.Create<IsItYouViewModel>();
                string defaultText = null;
                exam.Client.ExecuteDefault += text => defaultText = text;
                exam.Command("assign 1");
                exam.Until(() => isItYou.ShipRegionCategories != null);
                Assert.True(isItYou.OkCommand.CanExecute());
                // The page shows the name in capitals.
                Assert.Equal("ИВАНОВ ИВАН ИВАНОВИЧ", isItYou.StudentName);
                Assert.Equal("Моторные суда", isItYou.ShipTypeCategories);
                Assert.Equal("ВВП", isItYou.ShipRegionCategories);

                // Cancel raises ExecuteDefault with empty text and returns the lesson to None.
                isItYou.CancelCommand.Execute();
                Assert.Equal("", defaultText);
                Assert.Equal(ELessonStatus.None, exam.Lesson.Status);

                // A second assign shows the student again; OK moves the lesson to ViewInfo, and
                // the server logs the confirmation.
                exam.Command("assign 1");
                exam.Until(() => isItYou.OkCommand.CanExecute());
                isItYou.OkCommand.Execute();
                Assert.Equal(ELessonStatus.ViewInfo, exam.Lesson.Status);
                exam.Logged("ItIsMe Иванов Иван Иванович ok=True");
            }
        }

        [Fact]
        public void DownloadsTheTicketAndStartsTheExam()
        {
            using (var exam = new Exam())
            {
                // Resolved before the ticket arrives; the test expects it to fill with the
                // ticket's four questions.
                var questionsList = exam.Resolve<QuestionsListViewModel>();
                var info = exam.Create<InfoViewModel>(exam.Client.GetServerVersion());
                exam.Command("assign 1");
                exam.Until(() => exam.Lesson.Status == ELessonStatus.WaitIsItYou);
                // IsOk plus GotoInfoState do what the confirmation page's OK leads to, and the
                // ticket then downloads.
                exam.Client.ClientInfo.IsOk = true;
                exam.Client.GotoInfoState();

                // StartExam becomes available once the ticket, with its four questions and their
                // images, is in.
                exam.Until(() => info.StartExam.CanExecute());
                Assert.Equal(4, exam.Client.Ticket.Questions.Count);
                Assert.Equal(4, questionsList.Questions.Count);
                Assert.Equal(4, questionsList.NotAnsweredCount);
                // The unedited student's procedure leads to Custom.html.
                Assert.EndsWith("Custom.html", info.WebAddress.LocalPath);
                Assert.Equal("ИВАНОВ ИВАН ИВАНОВИЧ", info.StudentName);
                Assert.NotEmpty(Database.ImageService.Instance.GetImage(exam.Client.Ticket.Questions[0].ImageId));

                info.StartExam.Execute();

                exam.Until(() => exam.Lesson.Status == ELessonStatus.ProcessingTicket);
                Assert.Same(questionsList.Questions[0], questionsList.CurrentQuestion);
                Assert.Equal(TimeSpan.FromMinutes(20), questionsList.TimeOut);
                exam.Logged("[1] ResetTimer");
                // After the ticket is replaced with null, a newly made list is empty.
                exam.Lesson.AddOrReplaceTicket(null);
                Assert.Empty(exam.Create<QuestionsListViewModel>().Questions);
            }
        }

        [Fact]
        public void AnswersAQuestion()
        {
            using (var exam = new Exam())
            {
                var questionsList = exam.StartExam();
                var question = questionsList.Questions[0];

                // Answer number 1 is the correct one for question 0.
                exam.Answer(question, 1);

                Assert.True(question.IsAnswered);
                Assert.True(question.QuestionContract.IsAnswerCorrect);
                Assert.Equal(3, questionsList.NotAnsweredCount);
                Assert.Equal(3, exam.Resolve<LessonModel>().NotAnsweredCount);
                // With three questions left, the lesson stays in answering.
                Assert.Equal(ELessonStatus.ProcessingTicket, exam.Lesson.Status);
                exam.Logged("[1] SendUserAnswer q1 bonus=False selected=1");
            }
        }

        [Theory]
        [InlineData("Urban", "00:20:00", true, ResultPageType.AnswersCorrect)]
        [InlineData("Pdd", "00:20:00", false, ResultPageType.AnswerErrors)]
        [InlineData("Pdd", "00:00:00", true, ResultPageType.TimeOut)]
        public void ShowsTheResult(string procedure, string timeOut, bool correct, ResultPageType expected)
        {
            // Each row sets the procedure and time, with no allowed errors and no answering-all;
            // for example, Pdd with a wrong first answer ends at once with AnswerErrors, and a
            // 00:00:00 time gives TimeOut even though the answer is right.
            using (var exam = new Exam(data => Student(data, ("testProcedure", procedure), ("timeOut", timeOut), ("errorCount", "0"), ("allowAnswerAll", "false"))))
            {
                var resultPage = exam.Create<ResultPageViewModel>();
                var questionsList = exam.StartExam();

                exam.Answer(questionsList, 0, correct);
                // The loop stops once the lesson leaves ProcessingTicket, so no answer follows an
                // ending one; in the Urban row all four are answered.
                for (var i = 1; i < 4 && exam.Lesson.Status == ELessonStatus.ProcessingTicket; i++)
                    exam.Answer(questionsList, i, true);

                Assert.Equal(expected, resultPage.ResultPageType);
                // Result is true only for the all-correct page.
                Assert.Equal(expected == ResultPageType.AnswersCorrect, resultPage.Result);
                exam.Logged(expected == ResultPageType.AnswersCorrect ? "SendClientStatus Success" : "SendClientStatus Fail");
            }
        }

        [Fact]
        public void ReviewsTheErrors()
        {
            // Under Pdd with no allowed errors, the wrong first answer ends the lesson.
            using (var exam = new Exam(data => Student(data, ("testProcedure", "Pdd"), ("errorCount", "0"), ("allowAnswerAll", "false"))))
            {
                var resultPage = exam.Create<ResultPageViewModel>();
                var questionsList = exam.StartExam();
                exam.Answer(questionsList, 0, false);
                // Answer cleared the list's current question, so ShowQuestion is off.
                Assert.False(questionsList.ShowQuestionCommand.CanExecute());

                // ShowErrors on the result page switches the list to the error review.
                resultPage.ShowErrorsCommand.Execute();

                Assert.Equal(ELessonStatus.ViewErrors, questionsList.LessonStatus);
                Assert.True(questionsList.IsShowResults);
                questionsList.CurrentQuestion = questionsList.Questions[3];
                Assert.True(questionsList.ShowQuestionCommand.CanExecute());
                // In review the answers are locked, and a new test may be asked for.
                Assert.False(questionsList.Questions[3].SelectAnswer1Command.CanExecute());
                Assert.True(questionsList.AskNewTestCommand.CanExecute());
            }
        }

        [Fact]
        public void PlaysTheBonusRound()
        {
            // Under the unedited procedure with answering-all off, one error in question 0 leads
            // to the bonus round.
            using (var exam = new Exam(data => Student(data, ("allowAnswerAll", "false"))))
            {
                var resultPage = exam.Create<ResultPageViewModel>();
                var questionsList = exam.StartExam();
                exam.Answer(questionsList, 0, false);
                for (var i = 1; i < 4; i++) exam.Answer(questionsList, i, true);
                Assert.Equal(ResultPageType.BonusTicket, resultPage.ResultPageType);
                Assert.Equal(ELessonStatus.TryMore, exam.Lesson.Status);

                // Continue asks for the bonus ticket, whose questions are appended after the four
                // of the main ticket.
                resultPage.ContinueCommand.Execute();

                Assert.Equal(ELessonStatus.ProcessingTicketBonus, questionsList.LessonStatus);
                var bonusQuestions = questionsList.Questions.Skip(4).ToList();
                Assert.Equal(3, bonusQuestions.Count);
                // All three bonus questions come from block 1, the block of question 0.
                Assert.All(bonusQuestions, q => Assert.Equal(1, q.QuestionContract.BlockNum));
                Assert.Equal(3, questionsList.QuestionsCountToAnswer);
                // The bonus round has 10 minutes, and the client's own remaining time must also
                // rise above nine.
                Assert.Equal(TimeSpan.FromMinutes(10), exam.Lesson.TimeOut);
                exam.Until(() => exam.Client.GetTimeOut() > TimeSpan.FromMinutes(9));
                exam.Logged("[1] SendActiveBonusBlock 1");

                // Answering every bonus question right turns the result into AnswersCorrect, and
                // the server logs the answers as bonus ones.
                foreach (var question in bonusQuestions) exam.Answer(question, question.Answers.First(a => a.IsCorrect).Num);

                Assert.Equal(ResultPageType.AnswersCorrect, resultPage.ResultPageType);
                exam.Logged("SendUserAnswer q" + bonusQuestions[0].Num + " bonus=True");
            }
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void RequestsANewTicket(bool explicitMode, bool random)
        {
            // Pdd with no allowed errors; explicitTicketMode decides whether the client loads a
            // new ticket itself or waits for the server.
            using (var exam = new Exam(data => Student(data, ("explicitTicketMode", explicitMode ? "true" : "false"), ("testProcedure", "Pdd"), ("errorCount", "0"))))
            {
                var resultPage = exam.Create<ResultPageViewModel>();
                string defaultText = null;
                exam.Client.ExecuteDefault += text => defaultText = text;
                var questionsList = exam.StartExam();
                var firstTicket = exam.Client.Ticket;
                // Answering-all is turned off on the received ClientInfo, so the one wrong answer
                // ends the lesson.
                exam.Client.ClientInfo.AllowAnswerAllQuestion = false;
                exam.Answer(questionsList, 0, false);
                Assert.True(resultPage.GetNewTestRequestCommand.CanExecute());

                // Cleared as Exam.Answer does, so no question is current when the request runs.
                exam.Resolve<QuestionsListViewModel>().CurrentQuestion = null;
                // The random flag selects GetRandomTicket over GetTicket on the server, as the log
                // check below shows.
                exam.Lesson.GetNewTestRequest(random);

                if (explicitMode)
                {
                    exam.Until(() => exam.Lesson.Status == ELessonStatus.ProcessingTicket);
                    // The new ticket is a new object with another first question, and the list is
                    // rebuilt from it with four unanswered questions.
                    Assert.NotSame(firstTicket, exam.Client.Ticket);
                    Assert.NotEqual(firstTicket.Questions[0].ID, exam.Client.Ticket.Questions[0].ID);
                    Assert.Equal(exam.Client.Ticket.Questions[0].ID, questionsList.Questions[0].QuestionContract.ID);
                    Assert.Equal(4, questionsList.NotAnsweredCount);
                    Assert.True(exam.Client.NewTicketRequested);
                    // Once a new ticket has been requested, the command stays off.
                    Assert.False(resultPage.GetNewTestRequestCommand.CanExecute());
                    exam.Logged(random ? "GetRandomTicket" : "GetTicket");
                }
                else
                {
                    // Without explicit mode the client shows the waiting text, drops to None and
                    // reregisters.
                    Assert.Equal("Ожидание нового теста", defaultText);
                    Assert.Equal(ELessonStatus.None, exam.Lesson.Status);
                    exam.Logged("[1] Reregister");
                }
            }
        }

        [Fact]
        public void EachServerCommandReachesItsHandler()
        {
            using (var exam = new Exam())
            {
                var interrupted = false;
                var shutdown = false;
                string defaultText = null;
                exam.Client.ExecuteInterrupt += () => interrupted = true;
                exam.Client.Shutdown += () => shutdown = true;
                exam.StartExam();
                // ExecuteDefault is hooked only after StartExam, so only the texts raised by the
                // commands below are seen.
                exam.Client.ExecuteDefault += text => defaultText = text;

                // The timer command sets workplace 1's remaining time to 05:00; the client's time
                // must drop to five minutes and still be above four.
                exam.Command("timer 1 05:00");
                exam.Until(() => exam.Client.GetTimeOut() <= TimeSpan.FromMinutes(5));
                Assert.True(exam.Client.GetTimeOut() > TimeSpan.FromMinutes(4));

                // A forced interrupt raises ExecuteInterrupt and an empty default text, and sets
                // the lesson to None.
                exam.Command("interrupt 1 force");
                exam.Until(() => interrupted && defaultText == "");
                Assert.Equal(ELessonStatus.None, exam.Lesson.Status);

                // Reset, so that finish is shown to raise its own empty default text.
                defaultText = null;
                exam.Command("finish 1");
                exam.Until(() => defaultText == "");

                // The close command raises Shutdown.
                exam.Command("close 1");
                exam.Until(() => shutdown);
            }
        }

        [Fact]
        public void UsesTheWeltetorInfoPagesAndLessonService()
        {
            // The root's version attribute makes the server report WELTETOR, so Exam's Registered
            // handler registers the Weltetor services.
            using (var exam = new Exam(data => data.SetAttributeValue("version", "WELTETOR")))
            {
                var info = exam.Create<InfoViewModel>(exam.Client.GetServerVersion());
                exam.Command("assign 1");

                // No confirmation page is made: after assign the info page becomes startable, and
                // the server logs ItIsMe with ok=True.
                exam.Until(() => info.StartExam.CanExecute());

                Assert.IsType<WeltetorLessonService>(exam.Lesson);
                Assert.EndsWith("BlueStyle.Weltetor.html", info.WebAddress.LocalPath);
                exam.Logged("[1] ItIsMe Иванов Иван Иванович ok=True");
            }
        }

        [Fact]
        public void ShowsARefusedRegistrationAndALostServer()
        {
            // The server does not confirm workplace 9, and the client reports the number in its
            // default text.
            using (var exam = new Exam(workPlaceNum: 9, register: false))
            {
                string text = null;
                exam.Client.ExecuteDefault += t => text = t;
                exam.Client.Connect();
                exam.Until(() => text == "Сервер не подтвердил регистрацию рабочего места 9");
            }
            using (var exam = new Exam())
            {
                string text = null;
                var saved = false;
                var restored = false;
                exam.Client.ExecuteDefault += t => text = t;
                exam.Client.SaveState += () => saved = true;
                exam.Client.RestoreStateEvent += () => restored = true;

                // The connection events are called directly; the messages and SaveState or
                // RestoreStateEvent arrive within these calls, as the immediate asserts require.
                exam.Client.OnConnectionLost();
                Assert.Equal("Нет подключения к серверу.", text);
                Assert.True(saved);

                exam.Client.OnConnectionRestored();
                Assert.True(restored);
            }
        }
    }
}
