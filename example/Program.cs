// Stand-in for the Noah host program: it does to the extension what Noah does when it loads it, and no more.
namespace NoahHost
{
    using System;
    using Privevex.Noah.NoahWebIntegrationGUIStart;

    internal static class Program
    {
        private static void Main()
        {
            var extension = new NoahWSIGUIStartManager();
            extension.Start();
            Console.WriteLine("Extension started; press Enter to stop it.");
            Console.ReadLine();
            extension.Stop();
        }
    }
}
