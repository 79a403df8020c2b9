/*
 * Main only constructs a Loader; Exit waits for Enter, then ends the process with code 0.
 */
using System;

namespace MiniLoader
{
    class Program
    {
        static void Main(string[] args)
        {
            new Loader();
        }

        public static void Exit()
        {
            Console.WriteLine("Appuyez sur Entrée pour quitter.");
            Console.ReadLine();
            Environment.Exit(0);
        }
    }
}
