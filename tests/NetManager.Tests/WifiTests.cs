using System;
using System.Collections.Generic;
using NetManager;
using Xunit;

namespace NetManager.Tests
{
    /// <summary>WifiApi against the wlanapi stand-in and its networks.txt.</summary>
    public class WifiTests
    {
        private readonly Guid _g;
        private string _e;

        public WifiTests()
        {
            WifiIface wi = Assert.Single(WifiApi.EnumInterfaces(out _e));
            Assert.NotEmpty(wi.Name);
            _g = wi.Id;
            Assert.True(WifiApi.SetRadioOn(_g, true, out _e), _e);
            Assert.True(WifiApi.Disconnect(_g, out _e), _e);
            // Forgetting every saved profile lets tests assert exactly which profiles their own
            // calls created.
            foreach (string p in WifiApi.GetProfiles(_g, out _e)) WifiApi.Forget(_g, p, out _e);
        }

        private List<WifiNetwork> Networks()
        {
            List<WifiNetwork> nets = WifiApi.GetNetworks(_g, out _e);
            Assert.Equal("", _e);
            return nets;
        }

        private WifiNetwork Net(string ssid)
        {
            // List.Find returns null when the SSID is absent, so callers that read a property also
            // assert the network is still listed.
            return Networks().Find(n => n.Ssid == ssid);
        }

        private string[] Ssids()
        {
            return Networks().ConvertAll(n => n.Ssid).ToArray();
        }

        [Fact]
        public void ListsNetworksWithBandBySignal()
        {
            // The hidden network has no profile, so it is left out.
            Assert.Equal(new[] { "HomeNet 5G", "HomeNet", "Cafe Guest", "Studio 6E", "Neighbour" }, Ssids());
            Assert.Equal("5 ГГц", Net("HomeNet 5G").BandLabel);
            Assert.Equal("2.4 ГГц", Net("HomeNet").BandLabel);
            Assert.Equal("6 ГГц", Net("Studio 6E").BandLabel);
            // Cafe Guest is open, which is why a later test connects to it with an empty password.
            Assert.False(Net("Cafe Guest").Secured);
        }

        [Fact]
        public void PasswordConnectSavesWpa2ProfileAndConnects()
        {
            Assert.False(WifiApi.ConnectWithPassword(_g, "Neighbour", "12345", false, out _e));
            Assert.NotEmpty(_e);
            Assert.Empty(WifiApi.GetProfiles(_g, out _e));

            Assert.True(WifiApi.ConnectWithPassword(_g, "Neighbour", "12345678", false, out _e), _e);
            Assert.Contains("<authentication>WPA2PSK</authentication>", WifiApi.GetProfileXml(_g, "Neighbour"));
            Assert.Equal("Neighbour", WifiApi.GetConnectedSsid(_g));
            WifiNetwork first = Networks()[0];
            Assert.True(first.Connected);
            Assert.True(first.HasProfile);
            // The connected network moves from last to first, ahead of stronger ones. The other
            // four keep their signal order.
            Assert.Equal(new[] { "Neighbour", "HomeNet 5G", "HomeNet", "Cafe Guest", "Studio 6E" }, Ssids());
        }

        [Fact]
        public void SavedProfileConnectsAutoConnectFlipsAndForgetRemovesIt()
        {
            Assert.True(WifiApi.ConnectWithPassword(_g, "Cafe Guest", "", false, out _e), _e);
            Assert.True(WifiApi.Disconnect(_g, out _e), _e);
            Assert.False(Net("Cafe Guest").Connected);
            Assert.True(WifiApi.Connect(_g, "Cafe Guest", out _e), _e);
            Assert.True(Net("Cafe Guest").Connected);

            // The profile was created with auto-connect off, so each SetAutoConnect call must flip
            // what IsAutoConnect reports.
            Assert.False(WifiApi.IsAutoConnect(_g, "Cafe Guest"));
            Assert.True(WifiApi.SetAutoConnect(_g, "Cafe Guest", true, out _e), _e);
            Assert.True(WifiApi.IsAutoConnect(_g, "Cafe Guest"));
            Assert.True(WifiApi.SetAutoConnect(_g, "Cafe Guest", false, out _e), _e);
            Assert.False(WifiApi.IsAutoConnect(_g, "Cafe Guest"));

            Assert.True(WifiApi.Forget(_g, "Cafe Guest", out _e), _e);
            Assert.DoesNotContain("Cafe Guest", WifiApi.GetProfiles(_g, out _e));
            // After Forget the network is still listed, just without a profile; Net would return
            // null otherwise.
            Assert.False(Net("Cafe Guest").HasProfile);
        }

        [Fact]
        public void RadioOffLeavesNoNetworks()
        {
            Assert.True(WifiApi.SetRadioOn(_g, false, out _e), _e);
            Assert.False(WifiApi.GetRadioOn(_g));
            // With the radio off, GetNetworks returns an empty list with no error. Turning it back
            // on must bring the list back.
            Assert.Empty(Networks());
            Assert.True(WifiApi.SetRadioOn(_g, true, out _e), _e);
            Assert.NotEmpty(Networks());
        }
    }
}
