using System;
using System.Linq;

namespace Valsadex
{
    class Program
    {
        static int Main(string[] args)
        {
            Connection.DeviceId = Environment.MachineName;
            Console.WriteLine(Engine.Label);
            Console.Write("    ");
            Console.WriteLine(args.Join(' '));
            if (Engine.Kickoff(args))
            {
                try
                {
                    Engine.Dispatch();
                    Console.WriteLine("ok");
                }
                catch (Exception ex)
                {
                    var thrownByDispatch = ex.TargetSite.Name == nameof(Engine.Dispatch);
                    while (ex is AggregateException)
                        ex = ex.InnerException;

                    if (!string.IsNullOrWhiteSpace(ex?.Message))
                    {
                        if (!ex.Message.StartsWith("Error", StringComparison.InvariantCultureIgnoreCase))
                            Console.Write("Error: ");

                        Console.WriteLine(ex.Message);
                    }

                    if (thrownByDispatch)
                    {
                        Console.WriteLine("Usage:");
                        Engine.WriteCommandUsage();
                        return 1;
                    }
                    return 2;
                }
            }
            else
                Engine.WriteUsage(args);
            
            return 0;
        }
    }
}
