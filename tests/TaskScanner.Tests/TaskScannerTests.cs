/*
 * Builds module assemblies from C# source at run time, writes a task file, runs TaskScanner.exe
 * under mono in a temporary folder, and compares the TaskOptions.xml it leaves with the expected
 * XML. The constructor copies the program and Tasks.dll into a new folder, and Dispose deletes it.
 * Compile and CompileModule write assemblies below that folder. WriteTask and Run then drive the
 * program.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.CSharp;
using Xunit;

namespace ROCI.Kernel.TaskScanner.Tests
{
    // runs the built program as its users do: mono TaskScanner.exe <task file>, in a folder of its own
    public class TaskScannerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own random folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TaskScannerTests()
        {
            Directory.CreateDirectory(dir);
            foreach (string file in new string[] { "TaskScanner.exe", "Tasks.dll" })
            {
                // Compiled modules reference this copied Tasks.dll (see Compile), so they and the
                // scanner use the same Module and ModuleConfiguration types.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Compile(string path, string source, params string[] references)
        {
            string output = Path.Combine(dir, path);
            // Relative paths such as Modules/Vision/Camera/Camera.dll need their folders created
            // before the compiler writes the output.
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            CompilerParameters parameters = new CompilerParameters(references, output);
            parameters.ReferencedAssemblies.Add(Path.Combine(dir, "Tasks.dll"));
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // Fails the test at once when the given source does not compile.
            Assert.Empty(results.Errors);
            return output;
        }

        private string CompileModule(string path, string name, string baseClass, string members, params string[] references)
        {
            // The assembly description becomes "<name> module", for example "Camera module", which
            // the expected XML shows as the Description element.
            return Compile(path, "using ROCI.Tasks.Modules;\n[assembly: System.Reflection.AssemblyDescription(\"" + name + " module\")]\n"
                + "public class " + name + " : " + baseClass + " {\n" + members + "\n}", references);
        }

        private string WriteTask(string searchPath, string modules)
        {
            string taskFile = Path.Combine(dir, "task.xml");
            File.WriteAllText(taskFile, "<Task name=\"Patrol\" searchPath=\"" + searchPath + "\">" + modules + "</Task>");
            return taskFile;
        }

        // TaskOptions.xml after the run, or null where there is none
        private string Run(params string[] args)
        {
            string optionsFile = Path.Combine(dir, "TaskOptions.xml");
            // This content is not XML, so Load below throws if the program leaves the file
            // untouched. Run returns null only when the program deletes the file.
            File.WriteAllText(optionsFile, "left from an earlier run");
            ProcessStartInfo info = new ProcessStartInfo("mono", "TaskScanner.exe " + string.Join(" ", args));
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            Process process = Process.Start(info);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            // The flag file is expected after every run, whether it succeeded or failed.
            Assert.True(File.Exists(Path.Combine(dir, "TaskOptionsFlag")));
            if (!File.Exists(optionsFile))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(optionsFile);
            return doc.OuterXml;
        }

        // the dependency Grip.dll lies in lib/, which only searchPath names
        private string CompileDependentModule()
        {
            string dependency = Compile("lib/Grip.dll", "namespace Arms { public class Grip { } }");
            // Arm.dll is compiled against Grip.dll but placed in Modules/Arm, so the scanner can
            // only load Grip through the task's searchPath.
            CompileModule("Modules/Arm/Arm.dll", "Arm", "ROCI.Module", "[ModuleConfiguration] public Arms.Grip Hold;", dependency);
            return Path.GetDirectoryName(dependency);
        }

        [Fact]
        public void ScanListsTheOptionsOfEachPresentModule()
        {
            CompileModule("Modules/Vision/Camera/Camera.dll", "Camera", "ROCI.Module",
                "public enum Mode { Colour, Grey }\n"
                + "[ModuleConfiguration(Description = \"Frame rate\")] public int Rate;\n"
                + "[ModuleConfiguration] public Mode Shade;\n"
                + "[ModuleConfiguration] public double Tilt { get; set; }\n"
                + "public int Unmarked;");
            CompileModule("Modules/Logger/Logger.dll", "Logger", "ROCI.Module", "[ModuleConfiguration] public Mode Level { get; set; }\npublic enum Mode { Low, High }");
            CompileModule("Modules/Plain/Plain.dll", "Plain", "object", "[ModuleConfiguration] public int Rate;");

            // No Gone.dll is built, so "gone" is absent from the expected output. Plain derives
            // from object, so it appears with no Description and no Option.
            string options = Run(WriteTask("", "<Project name=\"Vision\"><Module name=\"leftCam\" assembly=\"Camera.dll\"/></Project>"
                + "<Module name=\"log\" assembly=\"Logger.dll\"/><Module name=\"gone\" assembly=\"Gone.dll\"/><Module name=\"plain\" assembly=\"Plain.dll\"/>"));

            // Option names come from Description when set, otherwise from the member name, and the
            // unmarked member is left out. Hints are full type names, or "Enumeration:" followed
            // by each value and ';'.
            Assert.Equal("<Task name=\"Patrol\"><Project name=\"Vision\"><Module assembly=\"Camera.dll\" name=\"leftCam\">"
                + "<Description>Camera module</Description><Option name=\"Frame rate\" hint=\"System.Int32\" />"
                + "<Option name=\"Shade\" hint=\"Enumeration:Colour;Grey;\" /><Option name=\"Tilt\" hint=\"System.Double\" /></Module></Project>"
                + "<Module assembly=\"Logger.dll\" name=\"log\"><Description>Logger module</Description><Option name=\"Level\" hint=\"Enumeration:Low;High;\" /></Module>"
                + "<Module assembly=\"Plain.dll\" name=\"plain\" /></Task>", options);
        }

        [Fact]
        public void ScanResolvesDependenciesFromTheSearchPath()
        {
            string lib = CompileDependentModule();

            // The first search folder does not exist, so the scanner has to move past it and find
            // Grip.dll in lib.
            string options = Run(WriteTask("/nowhere;" + lib, "<Module name=\"arm\" assembly=\"Arm.dll\"/>"));

            Assert.Contains("<Option name=\"Hold\" hint=\"Arms.Grip\" />", options);
        }

        [Fact]
        public void FailuresLeaveNoOptionsButTheFlag()
        {
            CompileDependentModule();

            // The three runs use no task file, a missing task file, and a searchPath without lib
            // so that Grip.dll cannot be resolved.
            Assert.Null(Run());
            Assert.Null(Run(Path.Combine(dir, "missing.xml")));
            Assert.Null(Run(WriteTask("/nowhere", "<Module name=\"arm\" assembly=\"Arm.dll\"/>")));
        }
    }
}
