extern alias Settings;
using System;
using Xunit;
using Settings::IxviVex.UI;

namespace IxviVex.Settings.Tests
{
    public class RegisterTests
    {
        [Fact]
        public void NoTokenReadsNotRegistered()
        {
            var vm = new RegisterViewModel { emailAddress = "ann@example.com", currentRegistration = Token.DecryptToken(null) };
            Assert.Equal("Not Registered", vm.registrationStatus);
            Assert.False(vm.isInTrial);
        }

        [Fact]
        public void AnUnreadableTokenIsRefusedAndStaysNotRegistered()
        {
            // The Register button decrypts the mailbox's token first; the licence key is a
            // placeholder, so that throws (shown as an error) and no registration is read.
            var vm = new RegisterViewModel { emailAddress = "ann@example.com" };
            Assert.ThrowsAny<Exception>(() => vm.currentRegistration = Token.DecryptToken("bm90IGEgdG9rZW4="));
            Assert.Equal("Not Registered", vm.registrationStatus);
        }
    }
}
