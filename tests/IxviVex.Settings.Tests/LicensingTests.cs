extern alias Settings;
using System;
using System.IO;
using System.Threading.Tasks;
using StandIn;
using Xunit;
using Registrations = Settings::IxviVex.Registrations;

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
        public async Task RegisterIsRefusedWithAnErrorAndNoToken()
        {
            var registration = await Registrations.RegisterSerialNumber("ann@example.com", "SERIAL-1");
            // A refusal comes back as error text with a null token, not as an exception.
            Assert.False(string.IsNullOrWhiteSpace(registration.error));
            Assert.Null(registration.token);
        }

        [Fact]
        public async Task StartTrialIsRefusedWithAnErrorAndNoToken()
        {
            var registration = await Registrations.StartTrial("ann@example.com");
            Assert.False(string.IsNullOrWhiteSpace(registration.error));
            Assert.Null(registration.token);
        }
    }
}
