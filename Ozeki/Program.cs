/*
 * Entry point: builds the root command and lets it parse and run the arguments.
 */
using System.CommandLine;
using System.CommandLine.Parsing;

namespace Ozeki
{
    internal class Program
    {
        static void Main(string[] args)
        {
            var cmd = HFDownloadRootCommand.Create();

            cmd.Invoke(args);
        }
    }
}
