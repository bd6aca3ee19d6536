// Stand-in for the .NET SDK's CorFlags.exe, which no registry serves.
// Takes only the form Convert64BitTo32Bit uses: CorFlags.exe /32BIT+ <file>
using System;
using Mono.Cecil;

namespace CorFlags
{
    static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                // Other options fail here; the real CorFlags.exe accepts many.
                if (args.Length != 2 || args[0] != "/32BIT+")
                    throw new ArgumentException("Usage: CorFlags.exe /32BIT+ <file>");

                using (var module = ModuleDefinition.ReadModule(args[1], new ReaderParameters { ReadWrite = true }))
                {
                    module.Attributes |= ModuleAttributes.Required32Bit;
                    module.Write();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
