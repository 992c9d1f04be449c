/*
 * Checks that NetUtil's address and lease calls turn into the expected netsh and ipconfig command
 * lines, by reading back what the stubs recorded. xUnit builds a new ProfilesTests for every test,
 * so each test starts with an empty record and the name of the first interface NetUtil lists. The
 * refusal cases also prove that validation happens before any process is started.
 */
using System;
using NetManager;
using Xunit;

namespace NetManager.Tests
{
    /// <summary>NetUtil's address profiles, run through the netsh/ipconfig stand-ins in stubs/bin.</summary>
    public class ProfilesTests
    {
        private readonly string _if;
        private string _e;

        /// <summary>
        /// Stubs.Clear comes first. It triggers the Stubs static constructor that puts the stubs on
        /// PATH, and it empties the record left by earlier tests.
        /// </summary>
        public ProfilesTests()
        {
            Stubs.Clear();
            // Every test drives the first listed interface. The later empty-record assertion
            // relies on nothing being written to the record after Clear.
            _if = NetUtil.ListInterfaces(true)[0].Name;
        }

        [Theory]
        [InlineData("10.0.0.300", "255.255.255.0", "9.9.9.9")]
        [InlineData("10.0.0.5", "255.0.255.0", "9.9.9.9")]
        [InlineData("10.0.0.5", "255.255.255.1", "9.9.9.9")]
        [InlineData("10.0.0.5", "255.255.255.0", "")]
        [InlineData("10.0.0.5", "255.255.255.0", "9.9.x.9")]
        public void ApplyConfigRefusesBadValuesBeforeRunningAnything(string ip, string mask, string dns)
        {
            Assert.False(NetUtil.ApplyConfig(_if, false, ip, mask, "", false, dns, "", out _e));
            Assert.NotEmpty(_e);
            // An empty record shows ApplyConfig rejected the input without starting netsh.
            Assert.Empty(Stubs.Recorded());
        }

        [Fact]
        public void ApplyProfileRunsNetsh()
        {
            var p = new NetProfile { Interface = _if, Ip = "10.0.0.5", Mask = "255.255.255.0", Gateway = "10.0.0.1", Dns1 = "9.9.9.9", Dns2 = "1.0.0.1" };
            Assert.True(NetUtil.ApplyProfile(p, out _e), _e);
            p.Dhcp = true;
            Assert.True(NetUtil.ApplyProfile(p, out _e), _e);
            string n = "netsh.exe interface ipv4 ";
            Assert.Equal(new[] {
                n + "set address name=" + _if + " source=static address=10.0.0.5 mask=255.255.255.0 gateway=10.0.0.1 gwmetric=1",
                n + "set dnsservers name=" + _if + " source=static address=9.9.9.9 register=primary validate=no",
                n + "delete dnsservers name=" + _if + " index=2",
                n + "add dnsservers name=" + _if + " address=1.0.0.1 index=2 validate=no",
                n + "set address name=" + _if + " source=dhcp",
                n + "set dnsservers name=" + _if + " source=dhcp" }, Stubs.Recorded());

            // An unknown interface must fail, and the error text must name it.
            p.Interface = "no-such-if0";
            Assert.False(NetUtil.ApplyProfile(p, out _e));
            Assert.Contains("no-such-if0", _e);
        }

        [Fact]
        public void RenewLeaseRunsIpconfig()
        {
            Assert.True(NetUtil.RenewLease(_if, out _e), _e);
            // Release must run before renew. Both go to ipconfig with the interface name as the
            // only argument.
            Assert.Equal(new[] { "ipconfig.exe /release " + _if, "ipconfig.exe /renew " + _if }, Stubs.Recorded());
            Assert.False(NetUtil.RenewLease("no-such-if0", out _e));
        }
    }
}
