using System;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The library's "what's new" count since the last sync point.
    /// </summary>
    public interface ILibraryUpdateService
    {
        Task<LibraryUpdates> CheckAsync(CancellationToken ct = default);
        Task MarkSyncedAsync(DateTimeOffset serverTime, CancellationToken ct = default);
    }
}
