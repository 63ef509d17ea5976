/*
 * Checks how ProxySettings turns its fields into a WebProxy and into a one-line description.
 * CreateWebProxy gives null for the None type, a blank address or an out-of-range port, and
 * attaches credentials when a user name is set. GetDisplaySummary words each ProxyType differently
 * and adds the detection method where it applies.
 */
using System;
using System.Net;
using ProxyFramework.Models;
using Xunit;

namespace ProxyFramework.Tests
{
    public class ProxySettingsTests
    {
        [Fact]
        public void CreateWebProxy_ManualOrAutoDetectWithAddress_GivesHttpProxyBypassingLocal()
        {
            var manual = new ProxySettings { ProxyType = ProxyType.Manual, ProxyAddress = "proxy.corp", Port = 3128, Username = "alice", Password = "secret" };
            var proxy = Assert.IsType<WebProxy>(manual.CreateWebProxy());
            Assert.Equal(new Uri("http://proxy.corp:3128/"), proxy.Address);
            Assert.True(proxy.BypassProxyOnLocal);
            var credential = Assert.IsType<NetworkCredential>(proxy.Credentials);
            Assert.Equal("alice", credential.UserName);
            Assert.Equal("secret", credential.Password);

            // A password without a user name attaches no credentials.
            var autoDetect = new ProxySettings { ProxyType = ProxyType.AutoDetect, ProxyAddress = "10.1.2.3", Port = 8080, Password = "secret" };
            var autoProxy = Assert.IsType<WebProxy>(autoDetect.CreateWebProxy());
            Assert.Equal(new Uri("http://10.1.2.3:8080/"), autoProxy.Address);
            Assert.Null(autoProxy.Credentials);
        }

        [Fact]
        public void CreateWebProxy_NoneBlankAddressOrBadPort_GivesNull()
        {
            Assert.Null(new ProxySettings { ProxyType = ProxyType.None, ProxyAddress = "proxy.corp" }.CreateWebProxy());
            Assert.Null(new ProxySettings { ProxyType = ProxyType.Manual, ProxyAddress = "  " }.CreateWebProxy());
            // Each line breaks one condition: the None type even with an address, an address of
            // only whitespace, and a port above 65535, the largest TCP port.
            Assert.Null(new ProxySettings { ProxyType = ProxyType.Manual, ProxyAddress = "proxy.corp", Port = 70000 }.CreateWebProxy());
        }

        /// <summary>
        /// AutoDetect names the detection method with spaces before the address, and says "No proxy
        /// detected" when the address is empty. Manual leaves the method out for UserConfigured and
        /// adds it in brackets otherwise. The None type ignores every other field.
        /// </summary>
        [Theory]
        [InlineData(ProxyType.None, "proxy.corp", "bob", ProxyDetectionMethod.PACFile, "No proxy")]
        [InlineData(ProxyType.AutoDetect, "proxy.corp", "bob", ProxyDetectionMethod.PACFile, "Auto-detect via PAC File (proxy.corp:3128, Credentials: Yes)")]
        [InlineData(ProxyType.AutoDetect, "", "", ProxyDetectionMethod.WPADDiscovery, "Auto-detect via WPAD Discovery (No proxy detected, Credentials: No)")]
        [InlineData(ProxyType.Manual, "proxy.corp", "", ProxyDetectionMethod.UserConfigured, "proxy.corp:3128 (Credentials: No)")]
        [InlineData(ProxyType.Manual, "proxy.corp", "bob", ProxyDetectionMethod.EnvironmentVariable, "proxy.corp:3128 (Credentials: Yes) [Detected: Environment Variable]")]
        public void GetDisplaySummary_DescribesEachMode(ProxyType type, string address, string username, ProxyDetectionMethod method, string expected)
        {
            // Port is fixed at 3128 so only type, address, user name and method vary. Credentials
            // read Yes whenever a user name is present, even though no password is set.
            var settings = new ProxySettings { ProxyType = type, ProxyAddress = address, Port = 3128, Username = username, DetectionMethod = method };
            Assert.Equal(expected, settings.GetDisplaySummary());
        }
    }
}
