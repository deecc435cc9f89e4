using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The script library: its tools, where each script's file is, and a refresh from the
    /// catalogue.
    /// </summary>
    public interface IScriptToolService
    {
        IReadOnlyList<ScriptTool> GetTools();
        /// <summary>
        /// Null when the script has no file on this machine.
        /// </summary>
        string? ResolveScriptPath(ScriptTool tool);
        Task RefreshAsync(CancellationToken ct = default);
    }
}
