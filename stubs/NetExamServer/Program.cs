// Stand-in for the exam server that commands the workplaces: reads commands from standard input.
using System.Threading;

namespace NetExamServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new ExamServer();
            server.Start(args.Length > 0 ? int.Parse(args[0]) : 5555, args.Length > 1 ? args[1] : null);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (!server.Execute(line))
                {
                    return;
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
