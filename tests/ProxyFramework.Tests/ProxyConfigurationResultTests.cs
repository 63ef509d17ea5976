/*
 * Pins the text that ProxyConfigurationResult builds from its flags: GetUserActionSummary picks
 * one sentence by checking cases in a fixed order, and GetSummary joins an outcome phrase with a
 * comma-separated part for each dialog that was shown. Each test sets only the flags it checks, so
 * every other flag keeps its default.
 */
using ProxyFramework.Models;
using Xunit;

namespace ProxyFramework.Tests
{
    public class ProxyConfigurationResultTests
    {
        /// <summary>
        /// The rows follow the order in which cases are checked. Cancelling outranks everything,
        /// even a successful final connection in the first row. A ConfigureProxy choice with no
        /// change gives the no-changes sentence even though the final connection failed. A failure
        /// with no dialog shown still falls through to the intervention sentence.
        /// </summary>
        [Theory]
        [InlineData(true, true, NoConnectionDialogResult.Cancel, true, true, "User cancelled the connection process")]
        [InlineData(false, false, NoConnectionDialogResult.Cancel, false, true, "Connection successful without user intervention")]
        [InlineData(false, true, NoConnectionDialogResult.Retry, true, true, "User retried connection successfully")]
        [InlineData(false, true, NoConnectionDialogResult.ConfigureProxy, true, true, "User configured proxy settings and connection succeeded")]
        [InlineData(false, true, NoConnectionDialogResult.ConfigureProxy, false, false, "User opened proxy settings but made no changes")]
        [InlineData(false, true, NoConnectionDialogResult.ConfigureProxy, true, false, "Connection failed despite user intervention")]
        [InlineData(false, false, NoConnectionDialogResult.Cancel, false, false, "Connection failed despite user intervention")]
        public void GetUserActionSummary_FirstMatchingCaseWins(bool cancelled, bool dialogShown, NoConnectionDialogResult choice, bool changed, bool finalSuccess, string expected)
        {
            // ProxyDialogShown is derived from the ConfigureProxy choice, so each row's
            // proxy-dialog flag follows from the choice rather than being a separate parameter.
            var result = new ProxyConfigurationResult
            {
                UserCancelledProcess = cancelled,
                NoConnectionDialogShown = dialogShown,
                NoConnectionResult = choice,
                ProxyDialogShown = choice == NoConnectionDialogResult.ConfigureProxy,
                ProxyConfigurationChanged = changed,
                FinalConnectionSuccess = finalSuccess
            };
            Assert.Equal(expected, result.GetUserActionSummary());
        }

        [Fact]
        public void GetSummary_NamesOnlyTheEarliestSuccess()
        {
            // With every success flag set, the direct-connection phrase wins, so the summary names
            // only the first stage that worked.
            var all = new ProxyConfigurationResult { InitialConnectionSuccess = true, ExistingProxyConnectionSuccess = true, FinalConnectionSuccess = true };
            Assert.Equal("Direct connection successful", all.GetSummary());
            var existing = new ProxyConfigurationResult { ExistingProxyConnectionSuccess = true, FinalConnectionSuccess = true };
            Assert.Equal("Connection successful with existing proxy", existing.GetSummary());
        }

        [Fact]
        public void GetSummary_ListsTheDialogParts()
        {
            var configured = new ProxyConfigurationResult
            {
                FinalConnectionSuccess = true,
                NoConnectionDialogShown = true,
                NoConnectionResult = NoConnectionDialogResult.ConfigureProxy,
                ProxyDialogShown = true,
                ProxyConfigurationChanged = true
            };
            Assert.Equal("Connection successful after user configuration, No connection dialog: ConfigureProxy, Proxy configured", configured.GetSummary());

            // A proxy dialog that was shown but recorded no change reads as cancelled.
            // FinalConnectionSuccess is left false, so the outcome phrase is the failure one.
            var cancelled = new ProxyConfigurationResult { NoConnectionDialogShown = true, NoConnectionResult = NoConnectionDialogResult.ConfigureProxy, ProxyDialogShown = true };
            Assert.Equal("Connection failed, No connection dialog: ConfigureProxy, Proxy dialog cancelled", cancelled.GetSummary());
        }
    }
}
