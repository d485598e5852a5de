// Stand-in for the game's server, BlackOpsMP.exe, which is not rebuilt here. It starts no server:
// it writes the command line it was given, and the content of a config it is told to exec, to its
// output and to BlackOpsMP.log in the game folder (where it lies), so a run shows what the server
// would have run with.
using System;
using System.IO;
using System.Linq;
using System.Text;

static class Program
{
    static void Main(string[] args)
    {
        string gameDirectory = AppDomain.CurrentDomain.BaseDirectory;
        var log = new StringBuilder("BlackOpsMP stand-in started with: " + string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)) + Environment.NewLine);
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "+exec")
            {
                string config = Path.Combine(gameDirectory, "main", args[i + 1]);
                log.AppendLine("exec " + config + ":").AppendLine(File.Exists(config) ? File.ReadAllText(config) : "(missing)");
            }
        }
        Console.Write(log);
        File.AppendAllText(Path.Combine(gameDirectory, "BlackOpsMP.log"), log.ToString());
    }
}
