// Stands in for the phone in a person's hand: starts the app on a data folder, reads one command a line, prints the screen.
using System;

namespace Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int i = Array.IndexOf(args, "--data");
            var phone = Phone.Launch(i >= 0 && i + 1 < args.Length ? args[i + 1] : "device-data");
            Console.WriteLine(phone.Screen() + "\n" + Phone.End);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                if (line == "quit") break;
                Console.WriteLine(phone.Run(line) + "\n" + Phone.End);
            }
            phone.Dispose();
            Console.Out.Flush();
            Environment.Exit(0);
            return 0;
        }
    }
}
