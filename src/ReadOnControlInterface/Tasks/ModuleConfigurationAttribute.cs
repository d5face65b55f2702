using System;

namespace ROCI.Tasks.Modules
{
    /// <summary>
    /// Marks a field or property of a module as a configurable option.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ModuleConfigurationAttribute : Attribute
    {
        /// <summary>
        /// Starts as an empty string, not null, so an attribute without Description reads as empty.
        /// </summary>
        private string description = string.Empty;

        // the option's name; the member's name is used where it is empty
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
    }
}
