namespace RalvaNo.Core.Platform
{
    /// <summary>
    /// The CAD host's side of an insert, called once the file is local.
    /// </summary>
    public interface ICadPlatformAdapter
    {
        /// <summary>
        /// Inserts the drawing as a block named blockName at a point the user picks, on the given
        /// layer; false when the user cancels the insertion point.
        /// </summary>
        bool InsertBlock(string dwgPath, string blockName, string? layer);
    }
}
