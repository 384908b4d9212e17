// Stand-in for the Java runtime that jre-full.zip carries: a real JRE is a host
// program and is not rebuilt here. Built as java.exe, it acts like `java -jar` at
// start: exits 1 at once when the jar after -jar doesn't exist, else writes its
// command line to java.args beside itself and stays up a few seconds.
using System;
using System.IO;
using System.Threading;

namespace QuasaVik.Stubs.Java
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int jar = Array.IndexOf(args, "-jar") + 1;
            if (jar == 0 || jar >= args.Length || !File.Exists(args[jar]))
            {
                Console.Error.WriteLine("Error: Unable to access jarfile");
                return 1;
            }

            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "java.args"), args);
            Thread.Sleep(3000);
            return 0;
        }
    }
}
