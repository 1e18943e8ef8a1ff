// Stand-in for Prism 6's Prism.Mef.Modularity.ModuleExportAttribute (Prism is not served here).
using System;
using System.ComponentModel.Composition;
using Prism.Modularity;

namespace Prism.Mef.Modularity
{
    /// <summary>
    /// Exports the marked class to MEF as an IModule, so a host finds every module through its
    /// catalog.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ModuleExportAttribute : ExportAttribute
    {
        /// <param name="moduleType">The module class that carries the attribute.</param>
        public ModuleExportAttribute(Type moduleType)
            : base(typeof(IModule))
        {
        }
    }
}
