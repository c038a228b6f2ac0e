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
        public void AnUnreadableTokenIsRefused()
        {
            // The Register button (MainWindow, WPF) decrypts the mailbox's token before it makes the
            // view model; an unreadable one throws there and is shown as an error, no form opens.
            Assert.ThrowsAny<Exception>(() => Token.DecryptToken("bm90IGEgdG9rZW4="));
        }
    }
}
