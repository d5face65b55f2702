/*
 * Builds a TaskOptions.xml file that lists, for one task, each module's description and
 * configurable options, found by reflection over the module assemblies. Main deletes any earlier
 * file and, given exactly one argument, passes it to TaskScannerLoader. The loader creates a
 * separate application domain, stores the parsed TaskDescriptor there under the key
 * "TaskDescriptor", and constructs a TaskScanner inside it. The TaskScanner constructor reads that
 * slot and writes the document, so the slot must be set before construction. Main then creates an
 * empty TaskOptionsFlag file after both a successful and a failed scan.
 */
using System;
using System.Reflection;
using ROCI.Tasks.Modules;
using ROCI.Tasks;
using System.Xml;

namespace ROCI.Kernel.TaskScanner
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets TaskScannerLoader create this object inside the worker
    /// domain, so the module assemblies are loaded there and not in the main domain.
    /// </summary>
    public class TaskScanner : MarshalByRefObject,IDisposable
    {

        /// <summary>
        /// All the work happens during construction. If the "TaskDescriptor" slot is empty, task is
        /// null and the first use of it throws.
        /// </summary>
        public TaskScanner()
        {
            TaskDescriptor sTask = (TaskDescriptor)AppDomain.CurrentDomain.GetData("TaskDescriptor");
            GenerateTaskOptionsDocument(sTask, "TaskOptions.xml");
        }

        /// <summary>
        /// Builds one Task element and adds a Module element for each module whose assembly file
        /// exists on disk, so modules without a file are left out. The document is written to
        /// outputFileName, relative to the current directory.
        /// </summary>
        private void GenerateTaskOptionsDocument(TaskDescriptor task,string outputFileName)
        {
            // project/module/.../module
            // module
            XmlDocument doc = new XmlDocument();
            XmlElement taskElement = doc.CreateElement("Task"); 
            taskElement.SetAttribute("name", task.Name);
            
            foreach (ModuleDescriptor module in task.Modules)
            {
                XmlElement project = null;

                // Each module that names a project gets a new Project element, so two modules of
                // the same project appear under two separate Project elements.
                if (module.Project != string.Empty)
                {
                    project = doc.CreateElement("Project");
                    project.SetAttribute("name", module.Project);
                }

                XmlElement moduleElement = doc.CreateElement("Module");
                moduleElement.SetAttribute("assembly", module.AssemblyFile);
                moduleElement.SetAttribute("name", module.Name); 


                // For project "Vision" and AssemblyFile "Camera.dll", the path becomes
                // Modules/Vision/Camera/Camera.dll; without a project it becomes
                // Modules/Camera/Camera.dll.
                string assemblyPath = "Modules" + System.IO.Path.DirectorySeparatorChar;
                
                if (module.Project != string.Empty)
                {
                    assemblyPath += module.Project + System.IO.Path.DirectorySeparatorChar;
                }

                // Drops the last four characters, which are meant for an extension such as ".dll".
                // The result names both the subfolder and the type searched for below.
                string moduleName = module.AssemblyFile.Substring(0, module.AssemblyFile.Length - 4);
                
                assemblyPath += moduleName;
                assemblyPath = assemblyPath + System.IO.Path.DirectorySeparatorChar+ module.AssemblyFile;

                // load the module type
                if (System.IO.File.Exists(assemblyPath))
                {
                    // Assembly.LoadFile needs an absolute path, hence GetFullPath.
                    Assembly loadedModuleAssembly = Assembly.LoadFile(System.IO.Path.GetFullPath(assemblyPath));

                    Type[] ts = loadedModuleAssembly.GetTypes();
                    Type requestedType = null;

                    foreach (Type t in ts)
                    {
                        // The first type derived from Module whose simple name equals the file
                        // name without its extension is taken. If none matches, the Module element
                        // gets no Description or options but is still added.
                        if (t.IsSubclassOf(typeof(Module))&& t.Name == moduleName)
                        {
                            requestedType = t;
                            break;
                        }
                    }

                    if (requestedType != null)
                    {
                        string moduleDescription = "";
                        // get the description from the AssemblyDescription attribute
                        AssemblyDescriptionAttribute []attrb = 
                            (AssemblyDescriptionAttribute[])loadedModuleAssembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                        // Without an AssemblyDescription attribute, the Description element is
                        // written with empty text.
                        if (attrb != null && attrb.Length > 0)
                        {
                            moduleDescription = attrb[0].Description;
                        }

                        XmlElement description = doc.CreateElement("Description");
                        description.InnerText= moduleDescription;
                        moduleElement.AppendChild(description);
                        
                        // generate the VALUE tags
                        // fields
                        FieldInfo[] fields = requestedType.GetFields();

                        // GetFields with no flags returns only public fields, both instance and
                        // static. Each ModuleConfigurationAttribute on a field yields one Option
                        // element.
                        foreach (FieldInfo finfo in fields)
                        {
                            ModuleConfigurationAttribute[] mcas =
                                (ModuleConfigurationAttribute[])finfo.GetCustomAttributes(typeof(ModuleConfigurationAttribute), false);
                            if (mcas != null && mcas.Length > 0)
                            {
                                foreach (ModuleConfigurationAttribute c in mcas)
                                {

                                    XmlElement option = doc.CreateElement("Option");
                                    // A non-empty attribute Description replaces the member name
                                    // as the option's name.
                                    if (c.Description != string.Empty)
                                    {
                                        option.SetAttribute("name", c.Description);
                                    }
                                    else
                                    {
                                        option.SetAttribute("name", finfo.Name);
                                    }
                                    if (finfo.FieldType.IsEnum)
                                    {
                                        // Every name is followed by a semicolon, so an enum with
                                        // names Low and High gives "Enumeration:Low;High;".
                                        string[] enumval = Enum.GetNames(finfo.FieldType);
                                        string hint = "Enumeration:";
                                        foreach (string s in enumval)
                                        {
                                            hint = hint + s + ";";
                                        }
                                        option.SetAttribute("hint", hint);

                                    }
                                    else
                                    {
                                        // Non-enum types give their full type name, for example
                                        // "System.Int32".
                                        option.SetAttribute("hint", finfo.FieldType.ToString());
                                    }
                                    moduleElement.AppendChild(option);

                                }
                            }
                        }

                        // properties
                        foreach (PropertyInfo pinfo in requestedType.GetProperties())
                        {
                            // Public properties are handled the same way as fields, and their
                            // options follow all field options inside the Module element.
                            ModuleConfigurationAttribute[] mcas =
                                (ModuleConfigurationAttribute[])pinfo.GetCustomAttributes(typeof(ModuleConfigurationAttribute), false);
                            if (mcas != null && mcas.Length > 0)
                            {
                                foreach (ModuleConfigurationAttribute c in mcas)
                                {
                                    // create the option element
                                    XmlElement option = doc.CreateElement("Option");
                                    if (c.Description != string.Empty)
                                    {
                                        option.SetAttribute("name", c.Description);
                                    }
                                    else
                                    {
                                        option.SetAttribute("name", pinfo.Name);
                                    }
                                    if (pinfo.PropertyType.IsEnum)
                                    {
                                        string[] enumval = Enum.GetNames(pinfo.PropertyType);
                                        string hint = "Enumeration:";
                                        foreach (string s in enumval)
                                        {
                                            hint = hint + s + ";";
                                        }
                                        option.SetAttribute("hint", hint);

                                    }
                                    else
                                    {
                                        option.SetAttribute("hint", pinfo.PropertyType.ToString());
                                    }
                                    moduleElement.AppendChild(option);
                                }
                            }
                        }
                    }
                    
                    // Appending only inside the File.Exists branch is what leaves out modules
                    // whose assembly is missing.
                    if (project != null)
                    {
                        project.AppendChild(moduleElement);
                        taskElement.AppendChild(project);
  
                    }
                    else
                    {
                        taskElement.AppendChild(moduleElement);
                    }

                }
            }
            doc.AppendChild(taskElement);
            // Nothing is written until every module has been processed, so an exception earlier in
            // this method leaves no file from this call.
            doc.Save(outputFileName);
        }

        #region IDisposable Members

        public void Dispose()
        {
            
        }

        #endregion

        /// <summary>
        /// TaskOptionsFlag appears whenever Main runs to the end, whether or not scanning
        /// succeeded. Only TaskOptions.xml shows success.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // delete the options document from earlier use of the scanner
            if (System.IO.File.Exists("TaskOptions.xml"))
            {
                System.IO.File.Delete("TaskOptions.xml");
            }


            TaskScannerLoader tsloader;
         
            // Any other number of arguments skips scanning, and only the flag file is created.
            if (args.Length == 1)
            {
                try
                {
                    tsloader = new TaskScannerLoader(args[0]);
                    tsloader.Dispose();
                }
                catch
                {
                    // delete the incomplete options document
                    if (System.IO.File.Exists("TaskOptions.xml"))
                    {
                        // Any exception from the loader or the scan is swallowed here, and a
                        // partly written options file is removed.
                        System.IO.File.Delete("TaskOptions.xml");
                    }
                }
            }
            System.IO.FileStream fs = System.IO.File.Create("TaskOptionsFlag");
            fs.Close();
        }

    }
}
