// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors. Commands.cs imports the namespace and calls
// none of its members, so it holds one empty type that lets the namespace exist.
namespace Autodesk.AutoCAD.Colors
{
    public sealed class Color
    {
    }
}
