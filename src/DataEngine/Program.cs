using System;

namespace Pegasus.Backend.Engines.DataEngine
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string databaseFile = args.Length > 0 ? args[0] : "dataengine.db";
            using (var host = new DataEngineHost(databaseFile, Console.Out, Console.Error))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    host.Handle(line).GetAwaiter().GetResult();
                }
            }
        }
    }
}
