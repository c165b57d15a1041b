/*
 * Builds a proxy assembly from a text template the first time the class is used, then forwards
 * four calls to it through reflection. The static constructor compiles only when the proxy DLL is
 * missing or older than the template. It then loads the DLL, looks up four methods by name and
 * creates one instance. That instance and the method handles are static, so every object of this
 * class shares them.
 */
namespace Subassembly
{
    using System;
    using System.CodeDom.Compiler;
    using System.IO;
    using System.Windows.Forms;
    using System.Reflection;
    using Microsoft.CSharp;

    internal class RStO12_Tafel_2_Zeile_1_3_V2019_1
    {
        /// <summary>
        /// Shared proxy instance, left null until InitializeMethods succeeds.
        /// </summary>
        private static object _subassemblyProxy;

        /// <summary>
        /// GetMethod returns null when no public method of this name exists, and the matching
        /// wrapper then fails when it calls Invoke.
        /// </summary>
        private static MethodInfo _DrawMethod;

        private static MethodInfo _GetLogicalNamesMethod;

        private static MethodInfo _GetInputParametersMethod;

        private static MethodInfo _GetOutputParametersMethod;

        static RStO12_Tafel_2_Zeile_1_3_V2019_1()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The DLL sits beside this assembly, but the template sits beside the host executable,
            // so the two directories can differ.
            string codeDLLDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dll = Path.Combine(codeDLLDir, "dbb4a8fe9c7c43fead5311dbcf8e582e_Proxy.dll");

            string templateDir = Path.GetDirectoryName(Application.ExecutablePath);
            string srcFile = Path.Combine(templateDir, "ProxyDllTemplate.tpl");

            bool compileCodes = false;

            // An existing DLL is rebuilt only if the template exists and was written later: a DLL
            // written at 10:00 and a template at 10:05 give dllTime < srcTime, which triggers a
            // rebuild.
            if (!File.Exists(dll))
            {
                compileCodes = true;
            }
            else
            {
                if (File.Exists(srcFile))
                {
                    // If the template is newer than the dll, we will recompile.
                    DateTime dllTime = File.GetLastWriteTime(dll);
                    DateTime srcTime = File.GetLastWriteTime(srcFile);

                    if (dllTime < srcTime)
                    {
                        compileCodes = true;
                    }
                }
            }

            if (compileCodes)
            {
                string sourceCodes = File.ReadAllText(srcFile);
                // Each Replace swaps every occurrence of its placeholder, which binds the template
                // to this class, the file name and the version.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "RStO12_Tafel_2_Zeile_1_3_V2019_1");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "dbb4a8fe9c7c43fead5311dbcf8e582e");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.0.613.0");

                string refDLL1 = "System.Windows.Forms.dll";
                string refDLL2 = "Microsoft.CSharp.dll";
                string refDLL3 = "System.dll";

                string[] referencedAssos = { refDLL1, refDLL2, refDLL3 };

                // The old file is removed first, so the compiler writes fresh output to the same
                // path.
                if (File.Exists(dll))
                {
                    File.Delete(dll);
                }

                CompileCodes(sourceCodes, referencedAssos, dll);
            }

            // Runs on both paths, so an up-to-date DLL is loaded without compiling.
            InitializeMethods(dll);
        }

        /// <summary>
        /// Any failure here is rethrown with its cause, so the class fails to initialize.
        /// </summary>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the name is missing instead of returning
                // null.
                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.RStO12_Tafel_2_Zeile_1_3_V2019_1", true);

                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                // Needs a public parameterless constructor on the proxy type.
                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (Exception e)
            {
                // In case the actual dll is already opened by the user, the user is not able to create a proxy dll to enable the debugging feature.
                throw new ApplicationException("Failed to load the proxy dll!", e);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks the compiler to include debug information.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, sourceCodes);
                // Warnings alone pass; only errors make this throw.
                if (results.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + results.Errors.ToString());
                }
            }
        }

        public void Draw()
        {
            // Passes no arguments and discards the return value; an exception raised inside the
            // proxy arrives wrapped in TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
