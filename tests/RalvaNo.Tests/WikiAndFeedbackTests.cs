/*
 * Drives WikiService and FeedbackService through a CatalogApiClient against a CatalogServer. The
 * tests register a JSON reply for each route, call the service and then check both the parsed
 * result and the raw request the server recorded. The server and the session share one licence
 * key, and the client also carries an anon key. The server is disposed after every test.
 */
using System;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Core.Services;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class WikiAndFeedbackTests : IDisposable
    {
        /// <summary>
        /// Four fixed bytes used as an image and attachment body, so the tests can check they
        /// arrive unchanged.
        /// </summary>
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47 };
        private readonly CatalogServer _server = new CatalogServer { LicenseKey = "CAD-KEY" };
        private readonly CatalogApiClient _api;
        private readonly RalvaNoSession _session = new RalvaNoSession { LicenseKey = "CAD-KEY" };

        public WikiAndFeedbackTests()
        {
            _api = new CatalogApiClient(new RalvaNoApiOptions { BaseUrl = _server.BaseUrl, AnonKey = "anon" });
        }

        public void Dispose() => _server.Dispose();

        [Fact]
        public async Task The_wiki_lists_reads_submits_edits_and_reviews_articles()
        {
            // With approvals 2 and approvals_needed 0, the test expects the label "2/3 approvals".
            _server.Json("GET /wiki", "{\"pages\":[{\"id\":\"w1\",\"title\":\"Stairs\",\"approvals\":2,\"approvals_needed\":0}]}");
            // The editor entry has only fields set to "body" and no name. The test expects the
            // label "edited the body" and the name list "RalvaNo Member".
            _server.Json("GET /wiki/stairs", "{\"page\":{\"id\":\"w1\",\"title\":\"Stairs\",\"credits\":{\"author\":\"Ana\",\"editors\":[{\"fields\":\"body\"}]}}}");
            _server.Json("POST /wiki", "{\"page\":{\"id\":\"w2\"}}");
            _server.Json("PATCH /wiki/w2", "{\"revision\":2,\"votes_reset\":true}");
            // The reply has no status field, and the test expects the review status "pending".
            _server.Json("POST /wiki/w2/review", "{\"approvals\":1,\"remaining\":2}");
            var wiki = new WikiService(_api, _session);

            var pages = await wiki.ListAsync("architecture");
            var page = await wiki.GetAsync("stairs");
            var id = await wiki.SubmitAsync("architecture", "Ramps", "Slopes", "1:12");
            var edit = await wiki.EditAsync(id, "Ramps", "Slopes", "1:20", "steeper");
            var review = await wiki.ReviewAsync(id, "approve", null);

            // The discipline passed to ListAsync travels as a query parameter.
            Assert.Equal("discipline=architecture", _server.To("GET /wiki")[0].Query);
            Assert.Equal("2/3 approvals", Assert.Single(pages).ApprovalProgress);
            Assert.Equal("edited the body", page.Credits!.Editors[0].EditLabel);
            Assert.Equal("RalvaNo Member", page.Credits.EditorNames);
            Assert.Equal("w2", id);
            // The reason given to EditAsync is sent in the JSON body as "note".
            Assert.Contains("\"note\":\"steeper\"", _server.To("PATCH /wiki/w2")[0].Text);
            Assert.Equal(2, edit.Revision);
            Assert.True(edit.VotesReset);
            Assert.Equal("pending", review.Status);
            Assert.Equal(2, review.Remaining);
        }

        [Fact]
        public async Task The_wiki_profile_and_images_go_to_the_catalogue()
        {
            _server.Json("GET /wiki/profile", "{\"display_name\":\"Ana\",\"is_set\":true}");
            _server.Json("POST /wiki/profile", "{\"company\":\"Acme\"}");
            _server.Json("POST /wiki/w1/image", "{}");
            var wiki = new WikiService(_api, _session);

            var profile = await wiki.GetProfileAsync();
            // The reply holds no display name, yet the result carries the name that was sent and
            // is marked as set.
            var saved = await wiki.SetProfileAsync("Ana B", "Acme");
            await wiki.UploadImageAsync("w1", Png, 2, "Side view");

            Assert.True(profile.IsSet);
            Assert.Equal("Ana B", saved.DisplayName);
            Assert.True(saved.IsSet);
            var upload = _server.To("POST /wiki/w1/image")[0];
            // Slot and caption travel in the query with the space encoded as %20, while the bytes
            // form the raw body.
            Assert.Equal("slot=2&caption=Side%20view", upload.Query);
            Assert.Equal("image/png", upload.ContentType);
            Assert.Equal(Png, upload.Body);
            // Uploads carry the session's licence key in the x-license-key header.
            Assert.Equal("CAD-KEY", upload.Header("x-license-key"));
        }

        [Fact]
        public async Task Feedback_lists_tickets_submits_one_and_attaches_a_png()
        {
            // Kind idea is expected to show as "Question", in_progress as "IN PROGRESS", and a
            // staff_reply sets HasReply.
            _server.Json("GET /feedback", "{\"tickets\":[{\"id\":\"t1\",\"kind\":\"idea\",\"subject\":\"Hatch\",\"status\":\"in_progress\",\"staff_reply\":\"Soon\"}]}");
            _server.Json("POST /feedback", "{\"ticket\":{\"id\":\"t2\"}}");
            _server.Json("POST /feedback/t2/attachment", "{}");
            var feedback = new FeedbackService(_api, _session);

            var ticket = Assert.Single(await feedback.ListAsync());
            var id = await feedback.SubmitAsync("bug", "Crash", "On insert", null);
            await feedback.UploadAttachmentAsync(id, Png);

            Assert.Equal("Question", ticket.KindLabel);
            Assert.Equal("IN PROGRESS", ticket.StatusLabel);
            Assert.True(ticket.HasReply);
            Assert.Equal("t2", id);
            // The body is compared as exact text, so field order, the camel-cased contactEmail and
            // its explicit null all count.
            Assert.Equal("{\"kind\":\"bug\",\"subject\":\"Crash\",\"body\":\"On insert\",\"contactEmail\":null}", _server.To("POST /feedback")[0].Text);
            Assert.Equal(Png, _server.To("POST /feedback/t2/attachment")[0].Body);
        }
    }
}
