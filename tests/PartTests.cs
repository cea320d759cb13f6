/*
 * Checks the rules under the jobs directly: how TvScan.Of grades a found TV, how Api sorts errors,
 * and that a package signed for another DUID is refused by the TV. The last two run against stub
 * processes.
 */
using System;
using System.IO;
using Xunit;

namespace DorvoTix.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class PartTests
    {
        [Fact]
        public void ReadinessFollowsDeveloperModeItsIpAndTheSdbPort()
        {
            // Developer mode off wins even with the right IP and an open port; next comes a
            // mismatched IP, and then a closed sdb port, which means the TV needs a restart.
            Assert.Equal(Readiness.NotDeveloper, TvScan.Of(new FoundTv { DeveloperMode = false, DeveloperIp = "10.77.0.1", SdbOpen = true }, "10.77.0.1"));
            Assert.Equal(Readiness.WrongIp, TvScan.Of(new FoundTv { DeveloperMode = true, DeveloperIp = "10.77.0.9", SdbOpen = true }, "10.77.0.1"));
            Assert.Equal(Readiness.NeedsRestart, TvScan.Of(new FoundTv { DeveloperMode = true, DeveloperIp = "10.77.0.1", SdbOpen = false }, "10.77.0.1"));
            Assert.Equal(Readiness.Ready, TvScan.Of(new FoundTv { DeveloperMode = true, DeveloperIp = "10.77.0.1", SdbOpen = true }, "10.77.0.1"));
        }

        [Fact]
        public void ApiTellsARefusedTokenFromOtherErrors()
        {
            using (Stub.Api(out string url))
            {
                // The trailing slash checks that the base address is trimmed.
                Api api = new Api(url + "/");
                Assert.Throws<Api.UnauthorizedException>(() => api.Info("nenhum"));
                Assert.Contains("Código não encontrado", Assert.Throws<IOException>(() => api.Enter("999999")).Message);
                Api.Session expired = api.Enter("654321");
                Assert.Contains("expirou", Assert.Throws<IOException>(() => api.Sign(expired.Token, "dorvotix", "DUID-Sala")).Message);
            }
            // Port 9 gives no HTTP answer at all, which Api reports as "Sem conexão" rather than a
            // server error.
            Assert.Contains("Sem conexão", Assert.Throws<IOException>(() => new Api("http://127.0.0.1:9").Enter("123456")).Message);
        }

        [Fact]
        public void TheTvRefusesAPackageSignedForAnotherTv()
        {
            using (Stub.Api(out string url))
            using (Stub tv = Stub.Tv("10.77.0.20", "Sala", "20_NIKEM_UHD", true))
            {
                Api api = new Api(url);
                string token = api.Enter("123456").Token;
                // The sign callback ignores the DUID read from the TV and asks for DUID-Quarto,
                // while this TV is DUID-Sala; the TV's certificate refusal must come back as an
                // IOException.
                IOException e = Assert.Throws<IOException>(() => TvInstall.Run("10.77.0.20", s => { }, duid => api.Sign(token, "dorvotix", "DUID-Quarto")));
                Assert.Contains("certificate", e.Message);
                Assert.False(tv.Printed("instalou"));
            }
        }
    }
}
