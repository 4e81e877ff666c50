using System;
using ESPlatform.Platform;
using ESPlatform.Rapid;

namespace SelneVex.Tests
{
    /// <summary>
    /// The test assembly's entry point, which the test host does not use. A test runs the assembly
    /// with "platform-server": it starts a platform server as a program would, prints the refusal
    /// it gets here and returns from Main.
    /// </summary>
    internal static class ChildProgram
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "platform-server")
            {
                try
                {
                    RapidEngineFactory.CreatePlatformServer(0, ServerAssignedPolicy.Poll);
                    Console.WriteLine("started");
                }
                catch (Exception exp)
                {
                    Console.WriteLine("refused: " + exp.Message);
                }
            }
        }
    }
}
