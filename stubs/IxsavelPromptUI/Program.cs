// Stand-in for the separate prompt program that the agent window starts to confirm the end of a
// session (MainWindow.LaunchPromptUIDirectly). The real prompt can't be had; this console prompt
// takes the same arguments, "title" "message" [timeoutSeconds], and answers with the exit code:
// 0 when the user confirms "End Session", 1 when the user declines, 1 when the timeout runs out.
using System;
using System.Threading.Tasks;

namespace IxsavelPromptUI
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: IxsavelPromptUI \"title\" \"message\" [timeoutSeconds]");
                return 1;
            }

            int timeout = args.Length > 2 && int.TryParse(args[2], out int seconds) ? seconds : 0;

            Console.WriteLine(args[0]);
            Console.WriteLine(args[1]);
            Console.Write("End Session? [y/N] ");

            Task<string> answer = Task.Run(() => Console.ReadLine());
            // Without a timeout the prompt waits for an answer as long as it takes.
            if (timeout > 0 && !answer.Wait(TimeSpan.FromSeconds(timeout)))
            {
                Console.WriteLine();
                return 1;
            }

            string reply = (answer.Result ?? "").Trim().ToLowerInvariant();
            return reply == "y" || reply == "yes" ? 0 : 1;
        }
    }
}
