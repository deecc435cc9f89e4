using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// In-app feedback. A thin pass-through today — there is no UI state worth caching —
    /// but it exists so the product code depends on <see cref="IFeedbackService"/> like
    /// every other capability, with a test seam between it and the network.
    /// </summary>
    public sealed class FeedbackService : IFeedbackService
    {
        /// <summary>
        /// Every call forwards the shared session so the licence key in use at call time is sent.
        /// </summary>
        private readonly ICatalogApiClient _api;
        private readonly RalvaNoSession _session;

        public FeedbackService(ICatalogApiClient api, RalvaNoSession session)
        {
            _api = api;
            _session = session;
        }

        /// <summary>
        /// The returned string comes straight from the server; nothing here checks or parses it.
        /// </summary>
        public Task<string> SubmitAsync(string kind, string subject, string body, string? contactEmail,
            CancellationToken ct = default)
            => _api.SubmitFeedbackAsync(_session, kind, subject, body, contactEmail, ct);

        /// <summary>
        /// Awaited so the client's list type can be returned as a read-only list.
        /// </summary>
        public async Task<IReadOnlyList<FeedbackTicket>> ListAsync(CancellationToken ct = default)
            => await _api.ListFeedbackAsync(_session, ct).ConfigureAwait(false);

        /// <summary>
        /// The bytes are passed through unchecked; nothing here confirms they are a PNG.
        /// </summary>
        public Task UploadAttachmentAsync(string ticketId, byte[] pngBytes, CancellationToken ct = default)
            => _api.UploadFeedbackAttachmentAsync(_session, ticketId, pngBytes, ct);
    }
}
