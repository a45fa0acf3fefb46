// Stand-in for the exam server that commands the workplaces: serves the exam of an XML data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Xml.Linq;
using SharedNetExam;
using SharedNetExam.Legacy;
using SharedNetExam.WCF;
using SharedNetExam.WCF.Events;
using SharedNetExam.WCF.Exceptions;

namespace NetExamServer
{
    /// <summary> The exam server: hosts INetExamService and queues events for the workplaces on typed commands. </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class ExamServer : INetExamService
    {
        private class Workplace
        {
            public string PcId;
            public ClientInfo Student;
            public ClientTestingStatus Status;
            public bool Confirmed;
            public int Ticket;
            public DateTime TimerEnd;
            public readonly List<int> BonusBlocks = new List<int>();
            public readonly Dictionary<(bool, int), int[]> Answers = new Dictionary<(bool, int), int[]>();
            public readonly HashSet<(bool, int)> Viewed = new HashSet<(bool, int)>();
            public readonly List<EventBase> Events = new List<EventBase>();

            public void Clear()
            {
                Student = null;
                Status = ClientTestingStatus.None;
                Confirmed = false;
                BonusBlocks.Clear();
                Answers.Clear();
                Viewed.Clear();
            }
        }

        private const string Usage = "usage: assign N | interrupt N [force] | finish N | timer N mm:ss | close N | off N | quit";
        private readonly object _gate = new object();
        private readonly Random _random = new Random();
        private ServiceHost _host;
        private EServerVersion _version;
        private string _dbPasswd;
        private ClientInfo _student;
        private List<WeltetorBlockContract> _blocks;
        private XElement[] _tickets;
        private XElement _bonus;
        private Dictionary<Guid, byte[]> _images;
        private Workplace[] _workplaces;

        /// <summary> Loads the data file (default: exam.xml beside this assembly) and listens on net.tcp://localhost:{port}/NetExamService. </summary>
        public void Start(int port, string dataFile = null)
        {
            dataFile ??= Path.Combine(Path.GetDirectoryName(typeof(ExamServer).Assembly.Location), "exam.xml");
            var exam = XDocument.Load(dataFile).Root;
            var s = exam.Element("student");
            _version = (EServerVersion)Enum.Parse(typeof(EServerVersion), (string)exam.Attribute("version"));
            _dbPasswd = (string)exam.Attribute("dbPasswd") ?? "";
            _student = new ClientInfo
            {
                Name = (string)s.Attribute("name"),
                Birthday = (DateTime?)s.Attribute("birthday"),
                CategoryName = (string)s.Attribute("category"),
                InspectorName = (string)s.Attribute("inspector"),
                TestName = (string)s.Attribute("testName"),
                TestProcedure = (ETestProcedures)Enum.Parse(typeof(ETestProcedures), (string)s.Attribute("testProcedure")),
                TimeOut = TimeSpan.Parse((string)s.Attribute("timeOut")),
                ErrorCount = (int)s.Attribute("errorCount"),
                IsExam = (bool)s.Attribute("isExam"),
                ShowErrors = (bool)s.Attribute("showErrors"),
                IsCanNewTicket = (bool)s.Attribute("canNewTicket"),
                AllowAnswerAllQuestion = (bool)s.Attribute("allowAnswerAll"),
                ExplicitTicketMode = (bool)s.Attribute("explicitTicketMode")
            };
            _blocks = exam.Elements("block").Select(b => new WeltetorBlockContract
            {
                TestName = (string)b.Attribute("testName"),
                CategoryName = (string)b.Attribute("category"),
                SubsectionName = (string)b.Attribute("subsection"),
                IsRegion = (bool)b.Attribute("isRegion")
            }).ToList();
            _tickets = exam.Elements("ticket").ToArray();
            _bonus = exam.Element("bonus");
            _images = exam.Elements("image").ToDictionary(i => (Guid)i.Attribute("id"), i => Convert.FromBase64String(i.Value));
            _workplaces = Enumerable.Range(0, (int)exam.Attribute("workplaces")).Select(_ => new Workplace()).ToArray();

            var address = $"net.tcp://localhost:{port}/NetExamService";
            _host = new ServiceHost(this);
            _host.AddServiceEndpoint(typeof(INetExamService), SrvParams.SrvBinding, address);
            _host.Open();
            Print($"Listening on {address}: {_workplaces.Length} workplaces, {_tickets.Length} tickets, data {dataFile}");
        }

        public void Stop()
        {
            _host?.Close();
            _host = null;
        }

        /// <summary> Runs a typed command; false after quit. </summary>
        public bool Execute(string commandLine)
        {
            var p = commandLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 1 && p[0] == "quit")
            {
                Stop();
                return false;
            }
            lock (_gate)
            {
                EventBase e = null;
                var w = p.Length > 1 && int.TryParse(p[1], out var n) && n >= 1 && n <= _workplaces.Length ? _workplaces[n - 1] : null;
                var t = p.Length > 2 ? p[2].Split(':') : new string[0];
                switch (w == null ? "" : p[0])
                {
                    case "assign":
                        w.Clear();
                        w.Student = _student;
                        e = new AssignStudentEvent { Student = _student };
                        break;
                    case "interrupt":
                        e = new InterruptExamEvent { Force = p.Length > 2 && p[2] == "force" };
                        break;
                    case "finish":
                        e = new SessionFinishedEvent();
                        break;
                    case "timer" when t.Length == 2 && int.TryParse(t[0], out var m) && int.TryParse(t[1], out var sec):
                        e = SetTimer(w, TimeSpan.FromSeconds(m * 60 + sec));
                        break;
                    case "close":
                        e = new CloseClientAppEvent();
                        break;
                    case "off":
                        e = new SwitchPCOffEvent();
                        break;
                }
                if (e == null)
                {
                    Print(Usage);
                }
                else
                {
                    Queue(w, p[1], e);
                }
            }
            return true;
        }

        public bool Initialize(string computerName, string pcUniqueId)
        {
            lock (_gate)
            {
                Log(computerName, $"Initialize {pcUniqueId}");
                var w = Find(computerName);
                if (w.PcId != null && w.PcId != pcUniqueId)
                {
                    throw Refuse(new AmbiguousMatchException($"Workplace {computerName} is registered from {w.PcId}"));
                }
                w.PcId = pcUniqueId;
                return true;
            }
        }

        public bool CanInitialize(string computerName, string pcUniqueId)
        {
            lock (_gate)
            {
                Log(computerName, $"CanInitialize {pcUniqueId}");
                return Find(computerName).PcId == null;
            }
        }

        public void ItIsMe(ClientInfo clientInfo)
        {
            lock (_gate)
            {
                var n = Array.FindIndex(_workplaces, w => w.Student != null && !w.Confirmed && w.Student.Name == clientInfo?.Name);
                if (n >= 0)
                {
                    _workplaces[n].Confirmed = clientInfo.IsOk;
                }
                Log(n >= 0 ? (n + 1).ToString() : "-", $"ItIsMe {clientInfo?.Name} ok={clientInfo?.IsOk}");
            }
        }

        public void Unregister(string id)
        {
            lock (_gate)
            {
                Log(id, "Unregister");
                // A workplace whose number was refused has no registration to drop.
                var w = Lookup(id);
                if (w != null) w.PcId = null;
            }
        }

        public void Reregister(string id)
        {
            lock (_gate)
            {
                Log(id, "Reregister");
                Find(id).Clear();
            }
        }

        public void SendUserAnswer(string id, int questionNum, bool isBonus, IEnumerable<AnswerContract> answers)
        {
            lock (_gate)
            {
                var selected = (answers ?? new AnswerContract[0]).Where(a => a.IsUserSelected).Select(a => a.Num).ToArray();
                Log(id, $"SendUserAnswer q{questionNum} bonus={isBonus} selected={(selected.Length == 0 ? "none" : string.Join(",", selected))}");
                Find(id).Answers[(isBonus, questionNum)] = selected;
            }
        }

        public void SendActiveBonusBlock(string id, List<int> blocks)
        {
            lock (_gate)
            {
                blocks ??= new List<int>();
                Log(id, $"SendActiveBonusBlock {string.Join(",", blocks)}");
                var w = Find(id);
                w.BonusBlocks.Clear();
                w.BonusBlocks.AddRange(blocks);
            }
        }

        public void SendClientStatus(string id, ClientTestingStatus status)
        {
            lock (_gate)
            {
                var w = Find(id);
                Log(id, $"SendClientStatus {status}{(w.TimerEnd > DateTime.Now ? ", timer " + Format(w.TimerEnd - DateTime.Now) : "")}");
                if (status == ClientTestingStatus.ProcessingBonusTicket && w.Status != status)
                {
                    Queue(w, id, SetTimer(w, TimeSpan.FromMinutes(_bonus.Elements("question").Count() / 3 * 5)));
                }
                w.Status = status;
            }
        }

        public void SetViewQuestion(string id, Guid questionId, int questionNum, bool isBonus, bool value)
        {
            lock (_gate)
            {
                Log(id, $"SetViewQuestion q{questionNum} bonus={isBonus} {value}");
                var w = Find(id);
                if (value)
                {
                    w.Viewed.Add((isBonus, questionNum));
                }
                else
                {
                    w.Viewed.Remove((isBonus, questionNum));
                }
            }
        }

        public void ResetTimer(string id)
        {
            lock (_gate)
            {
                var w = Find(id);
                var time = w.Student?.TimeOut ?? TimeSpan.Zero;
                w.TimerEnd = DateTime.Now + time;
                Log(id, $"ResetTimer {Format(time)}");
            }
        }

        public void Ping()
        {
            Log("-", "Ping");
        }

        public DateTime ServerTime
        {
            get
            {
                Log("-", "ServerTime");
                return DateTime.Now;
            }
        }

        public EventBase[] GetEvents(string id)
        {
            lock (_gate)
            {
                var w = Find(id);
                if (w.PcId == null)
                {
                    Log(id, "GetEvents: not registered");
                    throw new FaultException<ClientNotRegisteredException>(new ClientNotRegisteredException(), $"Workplace {id} is not registered");
                }
                var events = w.Events.ToArray();
                w.Events.Clear();
                if (events.Length > 0)
                {
                    Log(id, $"GetEvents {string.Join(", ", events.Select(e => e.GetType().Name))}");
                }
                return events;
            }
        }

        public EServerVersion GetServerVersion()
        {
            Log("-", $"GetServerVersion {_version}");
            return _version;
        }

        public TicketDetails GetTicketDetails(string id)
        {
            Log(id, $"GetTicketDetails {_blocks.Count} blocks");
            return new TicketDetails { BlockList = _blocks };
        }

        public TicketContract GetTicket(string id)
        {
            lock (_gate)
            {
                var w = Find(id);
                if (w.Status is ClientTestingStatus.Success or ClientTestingStatus.Fail or ClientTestingStatus.ViewErrors)
                {
                    NewTicket(w, (w.Ticket + 1) % _tickets.Length);
                }
                return Issue(id, "GetTicket", w, false);
            }
        }

        public TicketContract GetRandomTicket(string id)
        {
            lock (_gate)
            {
                var w = Find(id);
                NewTicket(w, (w.Ticket + 1 + _random.Next(Math.Max(1, _tickets.Length - 1))) % _tickets.Length);
                return Issue(id, "GetRandomTicket", w, false);
            }
        }

        public TicketContract GetBonusTicket(string id)
        {
            lock (_gate)
            {
                return Issue(id, "GetBonusTicket", Find(id), true);
            }
        }

        public string GetDBPasswd()
        {
            Log("-", "GetDBPasswd");
            return _dbPasswd;
        }

        public List<ImageContract> GetImages(string id, bool bonusTicket)
        {
            var images = TicketImages(id, bonusTicket);
            Log(id, $"GetImages bonus={bonusTicket}: {images.Count}");
            return images;
        }

        public List<Guid> GetImagesHashes(string id, bool bonusTicket)
        {
            var hashes = TicketImages(id, bonusTicket).Select(i => Hash(i.Data)).ToList();
            Log(id, $"GetImagesHashes bonus={bonusTicket}: {hashes.Count}");
            return hashes;
        }

        public List<ImageContract> GetImage(Guid[] guids, bool bonusTicket)
        {
            var images = (guids ?? new Guid[0]).Where(_images.ContainsKey).Select(Image).ToList();
            Log("-", $"GetImage bonus={bonusTicket}: {images.Count} of {guids?.Length ?? 0}");
            return images;
        }

        public List<ImageContract> GetImagesByHash(Guid[] imageHashes)
        {
            var images = _images.Keys.Select(Image).Where(i => (imageHashes ?? new Guid[0]).Contains(Hash(i.Data))).ToList();
            Log("-", $"GetImagesByHash {images.Count} of {imageHashes?.Length ?? 0}");
            return images;
        }

        private Workplace Lookup(string id)
        {
            return int.TryParse(id, out var n) && n >= 1 && n <= _workplaces.Length ? _workplaces[n - 1] : null;
        }

        private Workplace Find(string id)
        {
            return Lookup(id) ?? throw Refuse(new ArgumentOutOfRangeException("id", id, $"Workplaces are numbered 1..{_workplaces.Length}"));
        }

        private static FaultException<ExceptionDetail> Refuse(Exception e)
        {
            return new FaultException<ExceptionDetail>(new ExceptionDetail(e), e.Message);
        }

        private void Queue(Workplace w, string id, EventBase e)
        {
            w.Events.Add(e);
            Log(id, $"queued {e.GetType().Name}{(e is UpdateTimerEvent u ? " " + Format(u.Timeout) : "")}");
        }

        private static UpdateTimerEvent SetTimer(Workplace w, TimeSpan time)
        {
            w.TimerEnd = DateTime.Now + time;
            return new UpdateTimerEvent { Timeout = time };
        }

        private static void NewTicket(Workplace w, int ticket)
        {
            w.Ticket = ticket;
            w.Status = ClientTestingStatus.None;
            w.Answers.Clear();
            w.Viewed.Clear();
        }

        /// <summary> Builds a ticket of the data file with the answers this workplace sent marked as selected. </summary>
        private TicketContract Issue(string id, string call, Workplace w, bool bonus)
        {
            var ticket = bonus ? _bonus : _tickets[w.Ticket];
            var result = new TicketContract
            {
                Questions = ticket.Elements("question").Select(q => new QuestionContract
                {
                    ID = (Guid)q.Attribute("id"),
                    Num = (int)q.Attribute("num"),
                    TicketNum = (int)ticket.Attribute("num"),
                    BlockNum = (int)q.Attribute("block"),
                    QuestionText = (string)q.Element("text"),
                    Comments = (string)q.Element("comments"),
                    ImageId = (Guid?)q.Attribute("image") ?? Guid.Empty,
                    Answers = q.Elements("answer").Select(a => new AnswerContract
                    {
                        Num = (int)a.Attribute("num"),
                        Text = a.Value,
                        IsCorrect = (bool?)a.Attribute("correct") ?? false,
                        IsUserSelected = w.Answers.TryGetValue((bonus, (int)q.Attribute("num")), out var s) && s.Contains((int)a.Attribute("num"))
                    }).ToList()
                }).ToList()
            };
            Log(id, $"{call} ticket {ticket.Attribute("num").Value}: {result.Questions.Count} questions, {result.Questions.Count(q => q.IsAnswered)} answered");
            return result;
        }

        private List<ImageContract> TicketImages(string id, bool bonus)
        {
            lock (_gate)
            {
                var ticket = bonus ? _bonus : _tickets[Find(id).Ticket];
                return ticket.Elements("question").Attributes("image").Select(a => (Guid)a).Distinct().Where(_images.ContainsKey).Select(Image).ToList();
            }
        }

        private ImageContract Image(Guid id)
        {
            return new ImageContract { ID = id, Data = _images[id] };
        }

        private static Guid Hash(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(data));
            }
        }

        private static string Format(TimeSpan time)
        {
            return $"{(int)time.TotalMinutes:00}:{time.Seconds:00}";
        }

        private void Log(string id, string text)
        {
            Print($"[{id}] {text}");
        }

        private void Print(string line)
        {
            lock (_gate)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
