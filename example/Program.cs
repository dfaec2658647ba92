using System.IO;

namespace PortalPeek.Example
{
    // dotnet run --project example -- [--game DIR] [--headless] [SCRIPT]
    // Reads the player's actions, one a line, from SCRIPT or else standard input.
    public static class Program
    {
        public static int Main(string[] args)
        {
            string game = Directory.GetCurrentDirectory(), script = null;
            bool headless = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--game": game = Path.GetFullPath(args[++i]); break;
                    case "--headless": headless = true; break;
                    default: script = args[i]; break;
                }
            }
            Host host = new Host(game, headless);
            using (TextReader input = script != null ? new StreamReader(script) : System.Console.In)
            {
                for (string line = input.ReadLine(); line != null; line = input.ReadLine())
                {
                    host.Run(line);
                }
            }
            host.Quit();
            return 0;
        }
    }
}
