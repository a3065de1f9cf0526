/*
 * Main starts the Cosmos builder, while Init boots the system, prints a banner, then loops reading
 * console lines and runs one of three commands.
 */
using System;

namespace MellaRia
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Cosmos.Compiler.Builder.BuildUI.Run(); 
        }

        public static void Init()
        {
            Cosmos.Sys.Boot boot = new Cosmos.Sys.Boot();
                boot.Execute();
                Console.WriteLine("MellaRia Kernal 1.0  Please edit for your needs.");

            while (true)
            {
                string input = Console.ReadLine();
                // Matching is exact and case-sensitive, so "Shutdown" or input with trailing
                // spaces reaches the error branch.
                if (input == "manual") { Console.WriteLine("MellaRia Shell 1.0"); }
                else if (input == "shutdown") { Cosmos.Sys.Deboot.ShutDown(); }
                else if (input == "reboot") { Cosmos.Sys.Deboot.Reboot(); }
                else
                {
                    Console.WriteLine("No such command");
                    input = null;
                }
            }

        }
    }
}
