using System;

namespace ROCI.Tasks
{
    /// <summary>
    /// A module of a task: its name, its assembly file and the project it stands in.
    /// </summary>
    [Serializable]
    public class ModuleDescriptor
    {
        private string name;
        private string assemblyFile;
        private string project;

        /// <summary>
        /// Values are kept as given, unchecked; assemblyFile is the name written in the task file,
        /// such as Camera.dll, not a path.
        /// </summary>
        public ModuleDescriptor(string name, string assemblyFile, string project)
        {
            this.name = name;
            this.assemblyFile = assemblyFile;
            this.project = project;
        }

        public string Name
        {
            get { return name; }
        }

        public string AssemblyFile
        {
            get { return assemblyFile; }
        }

        // string.Empty for a module outside any project
        public string Project
        {
            get { return project; }
        }
    }
}
