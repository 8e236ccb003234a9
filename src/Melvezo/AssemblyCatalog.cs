using System.Reflection;

namespace Melvezo
{
    /// <summary>
    /// The assemblies the framework looks into for game types (dev modules, dev variables).
    /// </summary>
    public class AssemblyCatalog
    {
        /// <summary>
        /// The assembly of the game scripts; here they are compiled together with the framework.
        /// </summary>
        public static Assembly FindScriptAssembly()
        {
            return typeof(AssemblyCatalog).Assembly;
        }
    }
}
