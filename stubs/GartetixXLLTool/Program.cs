// Stand-in for the maker's licence tool GartetixXLLTool.exe, which ReadLicence starts when no .lizx file
// is present. The real tool and the licence it would produce are not part of these sources: this one
// always refuses. It writes no licence file, prints why and exits non-zero.
using System;

namespace GartetixXLLTool
{
    public static class Program
    {
        public static int Main(string[] aArgs)
        {
            Console.Error.WriteLine($"GartetixXLLTool (stand-in): no licence can be produced here; nothing written to \"{(aArgs.Length > 0 ? aArgs[0] : string.Empty)}\".");
            return 1;
        }
    }
}
