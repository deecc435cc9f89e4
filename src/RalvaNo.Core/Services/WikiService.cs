using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// The wiki's thin seam between the network and the product code, mirroring
    /// <see cref="FeedbackService"/> and <see cref="LibraryUpdateService"/>: no UI state worth
    /// caching, so it is a pass-through to the API client — but it exists so the product code
    /// depends on <see cref="IWikiService"/> like every other capability, with a test seam
    /// between it and the network.
    /// </summary>
    public sealed class WikiService : IWikiService
    {
        /// <summary>
        /// No state is kept between calls; each one reads the session as it stands at that moment.
        /// </summary>
        private readonly ICatalogApiClient _api;
        private readonly RalvaNoSession _session;

        public WikiService(ICatalogApiClient api, RalvaNoSession session)
        {
            _api = api;
            _session = session;
        }

        /// <summary>
        /// Null discipline or status is passed through, leaving the filter's meaning to the server.
        /// </summary>
        public async Task<IReadOnlyList<WikiPage>> ListAsync(string? discipline = null,
            string? status = null, CancellationToken ct = default)
            => await _api.GetWikiPagesAsync(_session, discipline, status, ct).ConfigureAwait(false);

        /// <summary>
        /// Accepts either an id or a slug; the server decides which it is.
        /// </summary>
        public Task<WikiPage> GetAsync(string idOrSlug, CancellationToken ct = default)
            => _api.GetWikiPageAsync(_session, idOrSlug, ct);

        /// <summary>
        /// The returned string is whatever the server answers, passed back unchanged.
        /// </summary>
        public Task<string> SubmitAsync(string discipline, string title, string summary,
            string body, CancellationToken ct = default)
            => _api.SubmitWikiAsync(_session, discipline, title, summary, body, ct);

        /// <summary>
        /// Slot defaults to 1; its range is enforced by the server, not here.
        /// </summary>
        public Task UploadImageAsync(string id, byte[] pngBytes, int slot = 1, string? caption = null,
            CancellationToken ct = default)
            => _api.UploadWikiImageAsync(_session, id, pngBytes, slot, caption, ct);

        /// <summary>
        /// The note travels with the edit and the outcome comes back as a WikiEditResult.
        /// </summary>
        public Task<WikiEditResult> EditAsync(string id, string title, string summary, string body,
            string note, CancellationToken ct = default)
            => _api.EditWikiAsync(_session, id, title, summary, body, note, ct);

        public Task<WikiProfile> GetProfileAsync(CancellationToken ct = default)
            => _api.GetWikiProfileAsync(_session, ct);

        /// <summary>
        /// Null values are forwarded as given; what null means for each field is up to the server.
        /// </summary>
        public Task<WikiProfile> SetProfileAsync(string? displayName, string? company,
            CancellationToken ct = default)
            => _api.SetWikiProfileAsync(_session, displayName, company, ct);

        /// <summary>
        /// The vote is a free string; its accepted values are decided by the server.
        /// </summary>
        public Task<WikiReviewResult> ReviewAsync(string id, string vote,
            string? comment, CancellationToken ct = default)
            => _api.ReviewWikiAsync(_session, id, vote, comment, ct);
    }
}
