using System;
using System.Collections.Generic;
using System.Xml;

namespace ROCI.Tasks
{
    /// <summary>
    /// A task read from its task file:
    /// &lt;Task name="..." searchPath="dir;dir"&gt; holding Module elements, alone or inside Project elements.
    /// </summary>
    [Serializable]
    public class TaskDescriptor
    {
        private string name;
        private string searchPath;
        private List<ModuleDescriptor> modules = new List<ModuleDescriptor>();

        public TaskDescriptor(string taskFileName)
        {
            XmlDocument doc = new XmlDocument();
            // Load throws on a missing or malformed file, so no descriptor is built.
            doc.Load(taskFileName);
            XmlElement taskElement = doc.DocumentElement;
            // GetAttribute gives an empty string for an absent attribute, so these are never null.
            name = taskElement.GetAttribute("name");
            searchPath = taskElement.GetAttribute("searchPath");

            // The "//" query finds Module elements at any depth, in document order.
            foreach (XmlElement moduleElement in taskElement.SelectNodes("//Module"))
            {
                XmlElement parent = (XmlElement)moduleElement.ParentNode;
                string project = string.Empty;
                // Only a direct Project parent names the project; any other parent leaves it
                // empty.
                if (parent.Name == "Project")
                {
                    project = parent.GetAttribute("name");
                }
                modules.Add(new ModuleDescriptor(moduleElement.GetAttribute("name"), moduleElement.GetAttribute("assembly"), project));
            }
        }

        public string Name
        {
            get { return name; }
        }

        // folders separated by ';' where the dependencies of the modules are looked for
        public string SearchPath
        {
            get { return searchPath; }
        }

        public List<ModuleDescriptor> Modules
        {
            get { return modules; }
        }
    }
}
