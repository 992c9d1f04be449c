/*
 * Runs the cabinet and internet-status requests against the CabinetSiteFixture site, which answers
 * from its subscriber list. One fixture instance serves all tests in the class.
 */
using System;
using System.Reflection;
using Xunit;

namespace NorvaNex.Tests
{
    /// <summary>The Кабинет tab's requests against the cabinet-site stand-in (subscribers.txt).</summary>
    public class CabinetTests : IClassFixture<CabinetSiteFixture>
    {
        private readonly CabinetSiteFixture _site;

        public CabinetTests(CabinetSiteFixture site) { _site = site; }

        [Fact]
        public void SubscriberInfoForKnownAndUnknownNumber()
        {
            // The known subscriber's period ends 31.12.2099, so DaysLeft must equal whole days
            // from today to that date.
            CabinetInfo c = NetDiag.FetchCabinetInfo(_site.Site, NetDiag.NormalizeIp("10.130.6.33"));
            Assert.Contains("Иванов", c.Name);
            Assert.Equal("31.12.2099", c.To);
            Assert.Equal((int)(new DateTime(2099, 12, 31) - DateTime.Today).TotalDays, c.DaysLeft);
            CabinetInfo soon = NetDiag.FetchCabinetInfo(_site.Site, "6");
            Assert.Equal(3, soon.DaysLeft);
            CabinetInfo none = NetDiag.FetchCabinetInfo(_site.Site, "999");
            Assert.Equal("", none.To);
            // An unknown number yields no end date, but it is still a site answer, not a request
            // error.
            Assert.False(none.Raw.StartsWith("Ошибка запроса"));
        }

        [Fact]
        public void InternetStatusOnOffAndWrongPassword()
        {
            string state;
            // The result is read through the out state: "on", "off", or "auth_error" for a wrong
            // password.
            NetDiag.FetchInetStatus(_site.Site, "33", "1234", out state);
            Assert.Equal("on", state);
            NetDiag.FetchInetStatus(_site.Site, "8", "5555", out state);
            Assert.Equal("off", state);
            NetDiag.FetchInetStatus(_site.Site, "33", "wrong", out state);
            Assert.Equal("auth_error", state);
        }

        [Fact]
        public void CabinetTokenForRightPasswordAndSiteMessageForWrong()
        {
            // RequestCabinetToken is private static, so it is reached by reflection.
            MethodInfo request = typeof(MainForm).GetMethod("RequestCabinetToken", BindingFlags.NonPublic | BindingFlags.Static);
            string url = (string)request.Invoke(null, new object[] { _site.Site, "33", "1234" });
            Assert.StartsWith(_site.Site + "/?auth_token=", url);
            // The returned URL must carry a non-empty token after auth_token=.
            Assert.True(url.Length > (_site.Site + "/?auth_token=").Length);
            var e = Assert.Throws<TargetInvocationException>(() => request.Invoke(null, new object[] { _site.Site, "33", "wrong" }));
            // Reflection wraps the thrown exception, so the site's message "Неверный пароль."
            // (wrong password) is read from InnerException.
            Assert.Equal("Неверный пароль.", e.InnerException.Message);
        }
    }
}
