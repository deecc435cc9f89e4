/*
 * Declares the feedback calls: a submit returns the new ticket's id, which an attachment upload
 * then takes with the PNG bytes, and a list returns the tickets back.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalvaNo.Models;

namespace RalvaNo.Core.Services
{
    public interface IFeedbackService
    {
        /// <summary>
        /// Gives the new ticket's id.
        /// </summary>
        Task<string> SubmitAsync(string kind, string subject, string body, string? contactEmail,
            CancellationToken ct = default);
        Task<IReadOnlyList<FeedbackTicket>> ListAsync(CancellationToken ct = default);
        /// <summary>
        /// The bytes are taken as a PNG image; the ticket id is the one SubmitAsync returned.
        /// </summary>
        Task UploadAttachmentAsync(string ticketId, byte[] pngBytes, CancellationToken ct = default);
    }
}
