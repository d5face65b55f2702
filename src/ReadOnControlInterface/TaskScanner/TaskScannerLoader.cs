/*
 * Runs the scan in a separate application domain. It parses the task file into a TaskDescriptor,
 * stores it in that domain for TaskScanner to read, creates TaskScanner there, and unloads the
 * domain afterwards, releasing assemblies loaded during the scan. Dependencies the worker domain
 * cannot find are looked up along the task's search path.
 */
using System;
using System.Reflection;
using ROCI.Tasks;

namespace ROCI.Kernel.TaskScanner
{
    [Serializable]
    public class TaskScannerLoader : IDisposable
    {
        public TaskScannerLoader(string taskFileName)
        {
            AppDomain ad = AppDomain.CreateDomain("ROCITaskScannerWorker");
            ad.AssemblyResolve += new ResolveEventHandler(ad_AssemblyResolve);
            TaskDescriptor task = new TaskDescriptor(taskFileName);
            ad.SetData("TaskDescriptor", task);
            // Creating the instance runs the TaskScanner constructor, which writes the options
            // file. The returned proxy is not kept.
            ad.CreateInstanceFromAndUnwrap("TaskScanner.exe", "ROCI.Kernel.TaskScanner.TaskScanner");
            AppDomain.Unload(ad);
        }

        /// <summary>
        /// Maps "Foo, Version=..." and "Foo" to "Foo.dll" and keeps "Foo.dll" as is. It then checks
        /// each ';'-separated SearchPath directory in order and loads from the first one holding
        /// the file, so "C:\a;C:\b" checks C:\a\Foo.dll first.
        /// </summary>
        public Assembly ad_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string an;
            // is the assembly fully qualified?
            if (args.Name.IndexOf(',') != -1)
            {
                an = args.Name.Split(',')[0] + ".dll";
            }
            else if (!args.Name.EndsWith(".dll"))
            {
                an = args.Name + ".dll";
            }
            else
            {
                an = args.Name;
            }

            an = System.IO.Path.DirectorySeparatorChar + an;

            string path = ((TaskDescriptor)((AppDomain)sender).GetData("TaskDescriptor")).SearchPath;

            foreach (string pathElement in path.Split(';'))
            {
                if (System.IO.File.Exists(pathElement + an))
                {
                    AssemblyName assemblyName = new AssemblyName();
                    assemblyName.CodeBase = "file:///" + pathElement + an;
                    return Assembly.Load(assemblyName);

                }

            }

            throw new Exception("Could not find assembly " + args.Name);

        }

        public void Dispose()
        {            
            
        }

    }
}
