using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The scripts that ship in a folder beside the plug-in. The list is that folder's
    /// scripts-catalog.json, in the form <see cref="CloudScriptToolService"/> persists; without
    /// one the list is empty. Nothing here talks to the catalogue, so a refresh does nothing.
    /// </summary>
    public sealed class BundledScriptToolService : IScriptToolService
    {
        private readonly string _folder;
        private readonly List<ScriptTool> _tools;

        public BundledScriptToolService(string folder)
        {
            _folder = folder;
            _tools = Load(Path.Combine(folder, "scripts-catalog.json"));
        }

        public IReadOnlyList<ScriptTool> GetTools() => _tools;

        public string? ResolveScriptPath(ScriptTool tool)
        {
            if (tool == null || string.IsNullOrEmpty(tool.FileName)) return null;
            var path = Path.Combine(_folder, tool.FileName!);
            return File.Exists(path) ? path : null;
        }

        public Task RefreshAsync(CancellationToken ct = default) => Task.CompletedTask;

        private static List<ScriptTool> Load(string file)
        {
            try
            {
                if (File.Exists(file))
                    return JsonSerializer.Deserialize<List<ScriptTool>>(File.ReadAllText(file)) ?? new List<ScriptTool>();
            }
            catch { /* an unreadable catalogue ships no scripts */ }
            return new List<ScriptTool>();
        }
    }
}
