// Stand-in for the CAD program that loads the subassembly: it loads the assembly and the class named
// on the command line and calls the four methods, as the host does.
namespace Host
{
    using System;
    using System.Reflection;

    internal class Program
    {
        private static void Main(string[] args)
        {
            Assembly assembly = Assembly.LoadFrom(args[0]);
            Type type = assembly.GetType(args[1], true);
            object subassembly = Activator.CreateInstance(type);

            foreach (string method in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            {
                type.GetMethod(method).Invoke(subassembly, null);
            }
        }
    }
}
