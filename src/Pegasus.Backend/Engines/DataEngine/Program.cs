using System;

namespace Pegasus.Backend.Engines.DataEngine
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string databaseFile = args.Length > 0 ? args[0] : "dataengine.db";
            // standard output holds only the events: anything else written to the console goes to standard error
            var events = Console.Out;
            // Console.Out must be captured before this redirect; otherwise events would go to
            // standard error.
            Console.SetOut(Console.Error);
            using (var host = new DataEngineHost(databaseFile, events, Console.Error))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Each line is fully handled before the next is read. The loop ends when
                    // ReadLine returns null at end of input.
                    host.Handle(line).GetAwaiter().GetResult();
                }
            }
        }
    }
}
