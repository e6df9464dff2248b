// The host example: loads the plug-in as the mod loader does and plays the game's part from typed
// commands, one a line, from standard input or from the file named as the argument.
using System;
using System.IO;

public static class Program
{
    public static void Main(string[] args)
    {
        var host = new Host();
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            host.Execute(line);
        }
    }
}
