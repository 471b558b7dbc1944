using System;
using NewRelic.SupportCollator.Client;

namespace CollatorExample
{
    /// <summary>
    /// The library's example: writes the support zip to the path given on the command line.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: CollatorExample.exe <zip file path>");
                return 1;
            }

            ZipSupportInfoAndFiles.ZipAndSaveStatic(args[0]);
            Console.WriteLine("Support zip written to " + args[0]);
            return 0;
        }
    }
}
