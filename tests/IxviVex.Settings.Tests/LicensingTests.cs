extern alias Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using StandIn;
using Xunit;
using Registrations = Settings::IxviVex.Registrations;
using RestAPI = Settings::IxviVex.RestAPI;

namespace IxviVex.Settings.Tests
{
    /// <summary>
    /// The Register form's two calls against the stand-in licensing server, which refuses them all.
    /// </summary>
    public class LicensingTests : IDisposable
    {
        readonly Server server;

        public LicensingTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            server = new Server(0, folder, folder, null);
            server.Start();
            Environment.SetEnvironmentVariable("IXVIVEX_LICENSING_URL", server.Url + "licensing");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("IXVIVEX_LICENSING_URL", null);
            server.Stop();
        }

        [Fact]
        public async Task RegisterGetsNoRegistration()
        {
            Assert.Null(await Registrations.RegisterSerialNumber("ann@example.com", "SERIAL-1"));
            Assert.Equal(HttpStatusCode.Forbidden, (await RestAPI.PostHttpResponse(server.Url + "licensing/add", new Dictionary<string, string>(), "{}")).StatusCode);
        }

        [Fact]
        public async Task StartTrialGetsNoRegistration()
        {
            Assert.Null(await Registrations.StartTrial("ann@example.com"));
            Assert.Equal(HttpStatusCode.Forbidden, (await RestAPI.PostHttpResponse(server.Url + "licensing/trial", new Dictionary<string, string>(), "{}")).StatusCode);
        }
    }
}
