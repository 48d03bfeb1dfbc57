/*
 * Prints a start message, runs UpdateLocations.Update, then waits for a key so the console window
 * stays open for reading the output.
 */
using System;

namespace despatcherLocationPatch
{
    class Program
    {

        static void Main()
        {
            Console.WriteLine("Updating Despatcher Locations.");
            Console.WriteLine();
            Console.WriteLine("Please Wait...");
            Console.WriteLine();
            Console.WriteLine();
            var updateLocations = new UpdateLocations();
            updateLocations.Update();


            Console.ReadKey();
        }

    }
}
