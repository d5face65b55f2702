namespace ROCI
{
    /// <summary>
    /// Base class of the modules of a task; the scanner reads the classes that derive from it.
    /// </summary>
    public abstract class Module
    {
    }
}
