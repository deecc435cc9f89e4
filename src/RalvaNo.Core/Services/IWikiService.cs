/*
 * Declares the wiki calls around pages. A submit returns a string, while image upload, edit and
 * review each take a page id. A get accepts either an id or a slug. The profile calls stand apart
 * from any page.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    public interface IWikiService
    {
        /// <summary>
        /// Both filters are optional and default to null.
        /// </summary>
        Task<IReadOnlyList<WikiPage>> ListAsync(string? discipline = null, string? status = null,
            CancellationToken ct = default);
        Task<WikiPage> GetAsync(string idOrSlug, CancellationToken ct = default);
        Task<string> SubmitAsync(string discipline, string title, string summary, string body,
            CancellationToken ct = default);
        /// <summary>
        /// An image goes to a numbered slot, 1 unless given, with an optional caption.
        /// </summary>
        Task UploadImageAsync(string id, byte[] pngBytes, int slot = 1, string? caption = null,
            CancellationToken ct = default);
        Task<WikiEditResult> EditAsync(string id, string title, string summary, string body, string note,
            CancellationToken ct = default);
        Task<WikiProfile> GetProfileAsync(CancellationToken ct = default);
        /// <summary>
        /// Either profile field may be null; the call returns a profile.
        /// </summary>
        Task<WikiProfile> SetProfileAsync(string? displayName, string? company, CancellationToken ct = default);
        Task<WikiReviewResult> ReviewAsync(string id, string vote, string? comment, CancellationToken ct = default);
    }
}
