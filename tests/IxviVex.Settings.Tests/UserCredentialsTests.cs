extern alias Settings;
using System;
using System.Collections.Generic;
using Xunit;
using Row = Settings::IxviVex.UI.UserCredentials;

namespace IxviVex.Settings.Tests
{
    public class UserCredentialsTests
    {
        [Fact]
        public void ARowIsStoredWithItsFieldsUnderTheSettingsFileNames()
        {
            // Some names differ between the row and the settings: serverUsername is stored as
            // emailAccount, date as lastRun, and useDefaultCredentials as useDefaultCredendials.
            var row = new Row
            {
                actUsername = "Ann", serverUsername = "DOMAIN\\ann", emailAddress = "ann@example.com", emailPassword = "secret",
                date = "2026-01-02T03:04:05.0000000+01:00", accessToken = "token", registrationToken = "registration", useDefaultCredentials = true
            };

            var user = row.ToSettings();
            Assert.Equal("Ann", user.actUsername);
            Assert.Equal("DOMAIN\\ann", user.emailAccount);
            Assert.Equal("ann@example.com", user.emailAddress);
            Assert.Equal("secret", user.emailPassword);
            // The +01:00 offset in the date string must survive into lastRun, not be shifted to
            // local time.
            Assert.Equal(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1)), user.lastRun);
            Assert.Equal("token", user.accessToken);
            Assert.Equal("registration", user.registrationToken);
            Assert.True(user.useDefaultCredendials);
            // A round trip through FromSettings and back must give the same lastRun.
            Assert.Equal(user.lastRun, Row.FromSettings(user).ToSettings().lastRun);
        }

        [Fact]
        public void ARowTellsItsBindingsWhichPropertyChanged()
        {
            var row = new Row();
            var changed = new List<string>();
            row.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            row.actUsername = "Ann";
            row.serverUsername = "DOMAIN\\ann";
            Assert.Contains(nameof(Row.actUsername), changed);
            Assert.Contains(nameof(Row.serverUsername), changed);
        }

        [Fact]
        public void AMissingDateIsStoredAsTodayAndAnUnreadableOneAsTheDefault()
        {
            // A row with no date is stored as today at midnight. An unparseable date quietly
            // becomes default(DateTimeOffset) instead of throwing.
            Assert.Equal(DateTime.Today, new Row().ToSettings().lastRun);
            Assert.Equal(default(DateTimeOffset), new Row { date = "not a date" }.ToSettings().lastRun);
        }
    }
}
