using System;
using Xunit;

namespace IxviVex.Tests
{
    public class ConvertersTests
    {
        [Fact]
        public void HtmlBecomesPlainText()
        {
            string html = "<html><head><style>p{color:red}</style></head><body><p>Hello&nbsp;<b>Ann</b>,</p><div>Fish &amp; chips<br>today</div></body></html>";
            // The style content is dropped and &nbsp; becomes a plain space. p, div and br each
            // end a line with Environment.NewLine, and there is no trailing newline.
            Assert.Equal("Hello Ann," + Environment.NewLine + "Fish & chips" + Environment.NewLine + "today", Converters.HTMLToPlainText(html));
        }

        [Fact]
        public void RtfBecomesPlainText()
        {
            string rtf = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0\fs20 Hello \b Ann\b0\par Caf\'e9 \u8364?5}";
            Assert.Equal("Hello Ann" + Environment.NewLine + "Café €5", Converters.ToPlainText(rtf));
        }

        [Fact]
        public void HtmlIsEqualWhenOnlyTheMarkupDiffers()
        {
            // Tags and runs of whitespace are ignored, so only the visible words are compared.
            Assert.True(Converters.isEqualHTML("<div><p>Hello   <i>Ann</i></p></div>", "<p>Hello Ann</p>"));
            Assert.False(Converters.isEqualHTML("<p>Hello Ann</p>", "<p>Hello Bo</p>"));
            Assert.True(Converters.isEqualHTML("<b>Hi</b>", "Hi"));
        }

        [Fact]
        public void UnixTimeStampIsMillisecondsSince1970()
        {
            // The stamp counts milliseconds: 1700000000123 is 1,700,000,000 seconds plus 123 ms
            // after 1970-01-01 UTC. The result is compared after ToUniversalTime, so it may come
            // back as local time.
            DateTime date = Converters.UnixTimeStampToDateTime(1700000000123);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, 123, DateTimeKind.Utc), date.ToUniversalTime());
            // Zero gives DateTime.MinValue rather than the 1970 epoch.
            Assert.Equal(DateTime.MinValue, Converters.UnixTimeStampToDateTime(0));
        }

        [Fact]
        public void InitialsAreTheFirstLetters()
        {
            Assert.Equal("AEST", Converters.ToInitials("Australian Eastern Standard Time"));
        }
    }
}
