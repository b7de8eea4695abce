// Starts DragonBorn in the stand-in world: `dotnet run --project example [--headless] [script]`.
// Commands, one a line, from the script or standard input (see README.md).
using System.IO;

namespace DragonBorn.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool headless = false;
            TextReader input = System.Console.In;
            foreach (string arg in args)
            {
                if (arg == "--headless") headless = true;
                else input = new StreamReader(arg);
            }
            var world = new World(headless);
            string line;
            while (!world.Quit && (line = input.ReadLine()) != null)
            {
                world.Run(line);
            }
            return 0;
        }
    }
}
