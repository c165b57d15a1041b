// Stand-in for the CAD program's proxy template: the runtime that would run the subassembly's XAML is
// not rebuilt here, so each method only reports its call.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    using System;

    public class %SubassemblyClassName_Proxy%
    {
        public void Draw()
        {
            Console.WriteLine("Draw %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void GetLogicalNames()
        {
            Console.WriteLine("GetLogicalNames %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void GetInputParameters()
        {
            Console.WriteLine("GetInputParameters %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void GetOutputParameters()
        {
            Console.WriteLine("GetOutputParameters %XamlFileName_Proxy% %Version_Proxy%");
        }
    }
}
