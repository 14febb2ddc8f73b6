using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace IviPluginExample
{
    /// <summary>
    /// Starts one job of the plug-in, as the host would run it. Each command is a class
    /// &lt;Name&gt;Command with a static Run(Host, TextWriter, string[]).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Type command = args.Length == 0 ? null : typeof(Program).Assembly.GetType(
                typeof(Program).Namespace + "." + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(args[0]) + "Command");
            if (command == null)
            {
                Console.Error.WriteLine("usage: IviPluginExample palette [<type>] | compile <node> [<terminal>=<type> ...] | property <refnum type> <property> <value type>"
                    + " | reference <type> | retype <type> | select <control|constant|mixed> <class> <type> ...");
                return 2;
            }
            try
            {
                command.GetMethod("Run").Invoke(null, new object[] { Host.Compose(), Console.Out, args.Skip(1).ToArray() });
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }
        }
    }
}
