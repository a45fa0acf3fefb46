using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Catel.IoC;
using Catel.MVVM;
using Forward.NetExam.Common;
using Forward.Toolkit.Localization;
using Forward.Toolkit.WPF.Localization;
using NetExamClient.Models;
using NetExamClient.Service;
using NetExamClient.Settings;
using NetExamClient.ViewModels;
using SharedNetExam;
using SharedNetExam.WCF;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetExamClient.Tests
{
    /// <summary>
    /// A workplace joined as MainApplicationBootstrapper joins it, registered with the server stand-in
    /// that serves exam.xml (edited by the test).
    /// </summary>
    public sealed class Exam : IDisposable
    {
        private readonly StringBuilder _log = new StringBuilder();
        private readonly string _dataFile = Path.GetTempFileName();
        public readonly int Port = FreePort();
        private Process _server;
        public readonly ISrvClient Client;
        public ILessonService Lesson;

        public Exam(Action<XElement> editExam = null, int workPlaceNum = 1, bool register = true)
        {
            var exam = XDocument.Load(Path.Combine(Path.GetDirectoryName(typeof(Exam).Assembly.Location), "exam.xml"));
            editExam?.Invoke(exam.Root);
            exam.Save(_dataFile);
            TestSettings.Stored = ("localhost", Port, workPlaceNum, false);
            StartServer();

            var serviceLocator = ServiceLocator.Default;
            serviceLocator.RegisterType<ILocalizationService, LocalizationService>();
            serviceLocator.RegisterType<ILocalizationProvider, Language>();
            serviceLocator.RegisterType<ISrvClient, SrvClient>();
            serviceLocator.RegisterType<IPrevPageService, PrevPageService>();
            serviceLocator.RegisterType<QuestionsListViewModel>();
            serviceLocator.RegisterType<ResultPageViewModel>();
            serviceLocator.RegisterType<ClientControlModel>();
            serviceLocator.RegisterType<LessonModel>();
            serviceLocator.RegisterType<IServiceSettings, TestSettings>();
            serviceLocator.RegisterType<IProductConfiguration, NetExamProductConfiguration>();
            serviceLocator.RegisterType<IMsgWindowService, TestMessages>();
            Client = serviceLocator.ResolveType<ISrvClient>();
            Client.Registered += ServerVersionConfigureContainer;
            if (register) Register();
        }

        public void Register()
        {
            Client.Connect();
            Until(() => Lesson != null && Client.Status == ClientTestingStatus.None && Log.Contains("SendClientStatus None"));
        }

        /// <summary> Assigns the student and loads the ticket as the instructions page does, and starts the exam. </summary>
        public void LoadTicket()
        {
            Command("assign 1");
            Until(() => Lesson.Status == ELessonStatus.WaitIsItYou);
            Lesson.NewLesson();
            Client.LoadTicket().Wait();
            Client.SetClientStatus(ClientTestingStatus.ProcessingTicket);
        }

        /// <summary> Marks each question of the ticket: answered right, wrong (indexes in <paramref name="wrong"/>) or, past <paramref name="answered"/>, not at all. </summary>
        public void Mark(int answered, params int[] wrong)
        {
            var questions = Client.Ticket.Questions;
            for (var i = 0; i < questions.Count; i++)
            {
                foreach (var answer in questions[i].Answers)
                    answer.IsUserSelected = i < answered && answer.IsCorrect != wrong.Contains(i);
            }
        }

        public string Log
        {
            get
            {
                lock (_log) return _log.ToString();
            }
        }

        /// <summary> Starts the server stand-in, in a process of its own as it runs. </summary>
        public void StartServer()
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(Exam).Assembly.Location), "NetExamServer.exe");
            var onMono = Type.GetType("Mono.Runtime") != null;
            _server = Process.Start(new ProcessStartInfo(onMono ? "mono" : exe, $"{(onMono ? $"\"{exe}\" " : "")}{Port} \"{_dataFile}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            _server.OutputDataReceived += (sender, e) =>
            {
                lock (_log) _log.AppendLine(e.Data);
            };
            _server.BeginOutputReadLine();
            Until(() => Log.Contains("Listening on"));
        }

        /// <summary> Stops (STOP) or continues (CONT) the server's process. </summary>
        public void Signal(string signal) => Process.Start("kill", $"-{signal} {_server.Id}").WaitForExit();

        public void StopServer()
        {
            _server.Kill();
            _server.WaitForExit();
        }

        /// <summary> What MainApplicationBootstrapper.ServerVersionConfigureContainer registers. </summary>
        private void ServerVersionConfigureContainer()
        {
            var serviceLocator = ServiceLocator.Default;
            if (Client.GetServerVersion() == EServerVersion.WELTETOR)
            {
                serviceLocator.RegisterType<ILessonService, WeltetorLessonService>();
                serviceLocator.RegisterType<IInfoFileService, WeltetorInfoFileService>();
            }
            else
            {
                serviceLocator.RegisterType<ILessonService, LessonService>();
                serviceLocator.RegisterType<IInfoFileService, InfoFileService>();
            }
            serviceLocator.ResolveType<ClientControlModel>().ServerVersion = Client.GetServerVersion();
            Lesson = serviceLocator.ResolveType<ILessonService>();
        }

        /// <summary>
        /// Assigns the student and goes through the pages as the examinee does: confirmation (ABCD
        /// only), instructions while the ticket downloads, start.
        /// </summary>
        public QuestionsListViewModel StartExam()
        {
            var questionsList = Resolve<QuestionsListViewModel>();
            var info = Create<InfoViewModel>(Client.GetServerVersion());
            var isItYou = Create<IsItYouViewModel>();
            Command("assign 1");
            Until(() => isItYou.OkCommand.CanExecute() || info.StartExam.CanExecute());
            if (isItYou.OkCommand.CanExecute()) isItYou.OkCommand.Execute();
            Until(() => info.StartExam.CanExecute());
            info.StartExam.Execute();
            Until(() => Lesson.Status == ELessonStatus.ProcessingTicket && questionsList.CurrentQuestion != null);
            return questionsList;
        }

        /// <summary>
        /// Chooses the answer with its key and confirms it with the key again, as the question page
        /// does. Answer then hands over to the list page through the main window's view model, which
        /// Mono cannot make (no WPF): that step fails here, and so the list highlights no question
        /// and the lesson is validated as Answer's next line does.
        /// </summary>
        public void Answer(QuestionViewModel question, int answerNum)
        {
            var key = (Command)typeof(QuestionViewModel).GetProperty($"SelectAnswer{question.Answers.First(a => a.Num == answerNum).OrderNum + 1}Command").GetValue(question);
            key.Execute();
            Assert.Throws<NullReferenceException>(() => key.Execute());
            Resolve<QuestionsListViewModel>().CurrentQuestion = null;
            Lesson.ValidateLesson();
            Client.WaitTasks();
        }

        /// <summary> Answers the question at this index of the list right or wrong. </summary>
        public void Answer(QuestionsListViewModel questionsList, int index, bool correct) =>
            Answer(questionsList.Questions[index], questionsList.Questions[index].Answers.First(a => a.IsCorrect == correct).Num);

        public T Resolve<T>() => (T)ServiceLocator.Default.ResolveType(typeof(T));

        public T Create<T>(params object[] args) => TypeFactory.Default.CreateInstanceWithParametersAndAutoCompletion<T>(args);

        /// <summary> Types a command on the server's input. </summary>
        public void Command(string line) => _server.StandardInput.WriteLine(line);

        public void Until(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(20);
            bool met;
            while (!(met = condition()) && DateTime.Now < end) Thread.Sleep(50);
            Assert.True(met, "condition not met in time\n" + Log);
        }

        /// <summary> Waits for the server's output to show this. </summary>
        public void Logged(string text) => Until(() => Log.Contains(text));

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Client.Close();
            StopServer();
            File.Delete(_dataFile);
            var viewModelManager = Resolve<IViewModelManager>();
            IViewModel viewModel;
            while ((viewModel = viewModelManager.GetFirstOrDefaultInstance<IViewModel>()) != null)
                ((ViewModelBase)viewModel).CloseViewModelAsync(null).Wait();
        }
    }

    /// <summary> Stands in for ServiceSettings, whose WorkPlaceNum reaches WPF's App. </summary>
    public class TestSettings : IServiceSettings
    {
        /// <summary> What the settings file holds. </summary>
        public static (string ServerName, int Port, int WorkPlaceNum, bool RunAutomatically) Stored;

        public TestSettings() => ReadSettings();

        public bool RunAutomatically { get; set; }
        public string ServerName { get; set; }
        public int Port { get; set; }
        public int WorkPlaceNum { get; set; }

        public void SaveSettings() => Stored = (ServerName, Port, WorkPlaceNum, RunAutomatically);

        public void ReadSettings() => (ServerName, Port, WorkPlaceNum, RunAutomatically) = Stored;
    }

    /// <summary> Stands in for MsgWindowServiceImpl, which shows a WPF message box. </summary>
    public class TestMessages : IMsgWindowService
    {
        public string Last;

        public void Show(string message, string caption = "", MsgWindowType type = MsgWindowType.Info) => Last = message;
    }
}
