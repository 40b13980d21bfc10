// Stand-in for the AutoCAD API, part Autodesk.AutoCAD.Runtime: the command attribute and the plug-in interface.
// (No Runtime.Exception here: the plug-in catches a bare Exception with System and this namespace imported.)
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
