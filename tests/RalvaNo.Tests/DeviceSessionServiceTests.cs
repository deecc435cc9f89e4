/*
 * Runs DeviceSessionService against a CatalogServer that demands the key CAD-KEY. A LicenseService
 * shares the same API client and session, so signing in through it is what lets the device service
 * reach the seat and usage-session routes. The constructor scripts the category and usage-session
 * replies both tests rely on. Each test adds its own POST /license-device reply, then counts the
 * requests the server recorded to show how often a seat was asked for and a usage session opened.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RalvaNo.ApiClient;
using RalvaNo.Core.Services;
using RalvaNo.Security;
using RalvaNo.Tests.Helpers;
using Xunit;

namespace RalvaNo.Tests
{
    public class DeviceSessionServiceTests : IDisposable
    {
        /// <summary>
        /// Requests to non-open routes without this key in their x-license-key header get 401, so
        /// only calls made after a successful LoginAsync reach the scripted replies.
        /// </summary>
        private readonly CatalogServer _server = new CatalogServer { LicenseKey = "CAD-KEY" };
        private readonly LicenseService _license;
        private readonly DeviceSessionService _devices;

        public DeviceSessionServiceTests()
        {
            var api = new CatalogApiClient(new RalvaNoApiOptions { BaseUrl = _server.BaseUrl });
            var session = new RalvaNoSession();
            _license = new LicenseService(api, session, new DpapiLicenseStore(Path.Combine(Temp.Folder(), "license.bin")));
            _devices = new DeviceSessionService(api, session, _license, "DESK-1", "Windows 11");
            _server.Json("GET /catalog-categories", "{\"categories\":[]}");
            _server.Json("POST /usage-session", "{\"session_id\":\"u1\",\"heartbeat_interval_sec\":300}");
        }

        public void Dispose()
        {
            _devices.Dispose();
            _server.Dispose();
        }

        [Fact]
        public async Task Signing_in_takes_the_seat_and_opens_a_usage_session_and_logout_ends_it()
        {
            _server.Json("POST /license-device", "{\"activated\":true,\"device_id\":\"d1\",\"devices_used\":1,\"max_devices\":3}");

            // StartAsync and StopAsync wait for the gate, so each lets the run the licence event
            // started finish first.
            await _license.LoginAsync("CAD-KEY");
            await _devices.StartAsync();
            var activation = _devices.Activation;
            await _license.LogoutAsync();
            // The device service is stopped between the two logins, so the second StartAsync asks
            // for the seat and opens a usage session again; that is why both routes are counted
            // twice below.
            await _devices.StopAsync();
            await _license.LoginAsync("CAD-KEY");
            await _devices.StartAsync();

            Assert.Equal("d1", activation!.DeviceId);
            Assert.Equal(3, activation.MaxDevices);
            // Only the first seat request's body is checked: the label and OS passed to the
            // constructor become the activate payload.
            Assert.Equal("{\"action\":\"activate\",\"label\":\"DESK-1\",\"os\":\"Windows 11\"}", _server.To("POST /license-device")[0].Text);
            Assert.Equal(2, _server.To("POST /license-device").Count);
            Assert.Equal(2, _server.To("POST /usage-session").Count);
            Assert.All(_server.To("POST /usage-session"), r => Assert.Equal("{\"action\":\"start\"}", r.Text));
        }

        [Fact]
        public async Task A_full_licence_keeps_its_code_and_the_usage_session_still_opens()
        {
            _server.Json("POST /license-device", "{\"error\":\"device_limit_reached\",\"message\":\"All seats taken.\"}", 403);

            await _license.LoginAsync("CAD-KEY");
            await _devices.StartAsync();

            Assert.Equal("device_limit_reached", _devices.ActivationError);
            Assert.Null(_devices.Activation);
            // A refused seat is not kept, so the sign-in's start and this one each ask for it.
            Assert.Equal(2, _server.To("POST /license-device").Count);
            // The usage session opens even though the seat was refused, and only once, while the
            // seat was asked for twice.
            Assert.Single(_server.To("POST /usage-session"));
        }
    }
}
