// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime: only what the RalvaNo plug-in calls. Written
// from the plug-in's calls; AutoCAD itself is not rebuilt here.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Marks a method as the command typed as GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    /// <summary>Names the plug-in's <see cref="IExtensionApplication"/>.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    /// <summary>Initialize runs when the plug-in loads, Terminate when AutoCAD closes.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
