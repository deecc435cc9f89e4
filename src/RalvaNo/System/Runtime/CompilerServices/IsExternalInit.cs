namespace System.Runtime.CompilerServices
{
    // Atributos que el compilador requiere y que netstandard2.0 no incluye.

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// The compiler writes the ref safety rules version into this field.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) => Version = version;
    }
}

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// This is declared locally because netstandard2.0 does not provide it.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute() { }
    }
}
