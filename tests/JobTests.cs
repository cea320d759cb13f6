/*
 * Drives whole jobs through MainForm, with stub processes for the API and for TVs at fixed
 * 10.77.0.x addresses. Each test starts from empty saved settings and opens a Window on a given
 * API address. It then clicks buttons by their text, fills private boxes by field name and waits
 * for visible text. Results are checked three ways: on screen, in the saved Settings and in the
 * lines the stubs printed, such as "entrou com o código" or "abriu".
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DorvoTix.Tests
{
    /// <summary>
    /// The jobs of the program, each through MainForm as the program builds it, against the
    /// stand-ins, on the stand-in network.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the registry is wiped before each one.
        /// </summary>
        public JobTests() => Wait.ClearSettings();

        [Fact]
        public void StartUsesTheApiOfTheCommandLine()
        {
            // The saved API points to port 9, where nothing is expected to answer, so the stub
            // only sees the entry if the --api argument wins over the saved address.
            Settings.Set("api", "http://127.0.0.1:9");
            Settings.Set("codigo", "123456");
            using (Stub api = Stub.Api(out string url))
            {
                Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Wait.Dir, "DorvoTix.exe") + "\" --api=" + url) { UseShellExecute = false });
                // 40 s allows for a whole process starting under mono; the finally kills the
                // program even when the wait fails.
                try { api.Saw("entrou com o código 123456", 40); }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void ChangingTheApiEntersTheSavedCodeThere()
        {
            Settings.Set("codigo", "123456");
            using (Stub first = Stub.Api(out string url1))
            using (Stub second = Stub.Api(out string url2))
            using (Window w = new Window(url1))
            {
                w.Shows("Revendedor: Loja Centro");
                Label brand = w.Visible.OfType<Label>().First(l => l.Text == "DorvoTix");
                // OnDoubleClick is protected and is reached by reflection; BeginInvoke returns at
                // once, while Invoke would block the test until the handler returned, and the
                // dialog could not be filled.
                w.Form.BeginInvoke((Action)(() => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(brand, new object[] { EventArgs.Empty })));
                Form dialog = null;
                Wait.Until(() => (dialog = w.On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Endereço da API"))) != null, 10, () => "no dialog");
                // Takes the dialog's first TextBox and first Button, so the test depends on the
                // order of the dialog's controls.
                w.On(() => { dialog.Controls.OfType<TextBox>().First().Text = url2; dialog.Controls.OfType<Button>().First().PerformClick(); });
                second.Saw("entrou com o código 123456");
                Assert.Equal(url2, Settings.Get("api"));
            }
        }

        [Fact]
        public void EnteringTheCodeShowsTheResellerAndItsApps()
        {
            using (Stub api = Stub.Api(out string url))
            using (Window w = new Window(url))
            {
                w.Enter("123456");
                w.Shows("Revendedor: Loja Centro");
                w.Shows("Instalar DorvoTix TV");
                Assert.Equal("123456", Settings.Get("codigo"));
                Assert.NotEmpty(Settings.Get("sessao"));
            }
        }

        [Fact]
        public void RefusedCodesSayWhy()
        {
            using (Stub api = Stub.Api(out string url))
            using (Window w = new Window(url))
            {
                // A five-digit code is refused on screen; the stub never printing the path proves
                // no request was made.
                w.Enter("12345");
                w.Shows("O código tem 6 números.");
                Assert.False(api.Printed("/cliente/entrar"));
                w.Enter("999999");
                w.Shows("Código não encontrado");
                // In the data file 654321 belongs to Loja Norte, whose account is expired: the
                // session is shown, but the apps hint says so and no install button appears.
                w.Enter("654321");
                w.Shows("Revendedor: Loja Norte");
                Assert.Contains("expirou", w.Field<Label>("appsHint").Text);
                Assert.DoesNotContain("Instalar DorvoTix TV", w.Texts);
            }
        }

        [Fact]
        public void StartEntersAgainWhenTheSavedTokenIsRefused()
        {
            Settings.Set("codigo", "123456");
            // The stub's tokens live only in memory, so this token gets a 401; the form must enter
            // again with the code and save the new token.
            Settings.Set("sessao", "de-um-servidor-que-reiniciou");
            using (Stub api = Stub.Api(out string url))
            using (Window w = new Window(url))
            {
                w.Shows("Revendedor: Loja Centro");
                api.Saw("GET /cliente/sessao 401");
                Assert.NotEqual("de-um-servidor-que-reiniciou", Settings.Get("sessao"));
            }
        }

        [Fact]
        public void ForgettingTheCodeClearsIt()
        {
            Settings.Set("codigo", "123456");
            using (Stub api = Stub.Api(out string url))
            using (Window w = new Window(url))
            {
                w.Shows("Instalar DorvoTix TV");
                w.Click("Usar outro código");
                w.Shows("Digite o código do revendedor para ver os apps.");
                Assert.DoesNotContain("Instalar DorvoTix TV", w.Texts);
                Assert.Equal("", Settings.Get("codigo"));
                Assert.Equal("", w.On(() => w.Field<TextBox>("codeBox6").Text));
            }
        }

        [Fact]
        public void ScanListsEveryTv()
        {
            // The API address answers nothing, so only the scan of the 10.77.0.x network shows on
            // screen.
            using (Stub.Tv("10.77.0.20", "Sala", "20_NIKEM_UHD", true))
            using (Stub.Tv("10.77.0.21", "Quarto", "22_PONTUS_UHD", false))
            using (Window w = new Window("http://127.0.0.1:9"))
            {
                w.Shows("Escolha a TV");
                w.Shows("Sala · 10.77.0.20");
                w.Shows("Quarto · 10.77.0.21");
            }
        }

        [Fact]
        public void ScanWithNoTvGuides()
        {
            using (Window w = new Window("http://127.0.0.1:9"))
            {
                w.Shows("Nenhuma TV Samsung achada");
                // This PC and the ten stand-in TV addresses refuse port 8001.
                w.Shows("Busca em 10.77.0.x: 11 aparelho(s) responderam, nenhuma TV Samsung.");
            }
        }

        [Fact]
        public void TypedIpIsCheckedAndChosenAgainAtStart()
        {
            using (Stub.Tv("10.77.0.20", "Sala", "20_NIKEM_UHD", true))
            using (Stub.Tv("10.77.0.21", "Quarto", "22_PONTUS_UHD", false))
            {
                using (Window w = new Window("http://127.0.0.1:9"))
                {
                    w.Click("Digitar o IP");
                    // Quarto has developer mode off; the expected text pairs model 22_PONTUS_UHD
                    // with 2022, as 20_NIKEM_UHD goes with 2020 below.
                    w.Type("ipBox", "10.77.0.21");
                    w.Click("Usar este IP");
                    w.Shows("Quarto de 2022\r\nLigue o modo desenvolvedor");
                    Assert.Equal("10.77.0.1", w.On(() => w.Field<Label>("hostIp").Visible ? w.Field<Label>("hostIp").Text : null));
                }
                // A new window with nothing typed still shows Quarto, so the typed IP was saved
                // and checked again at start.
                using (Window w = new Window("http://127.0.0.1:9"))
                {
                    w.Shows("Quarto de 2022\r\nLigue o modo desenvolvedor");
                }
            }
        }

        [Fact]
        public void WatchSeesTheTvReadyAfterItRestarts()
        {
            // "reiniciar" keeps the sdb port closed while developer mode is on; restarting the TV
            // without it opens the port, and the form has 12 s to notice.
            using (Stub tv = Stub.Tv("10.77.0.20", "Sala", "20_NIKEM_UHD", true, "reiniciar"))
            using (Window w = new Window("http://127.0.0.1:9"))
            {
                w.Shows("Sala de 2020\r\nReinicie a TV");
                tv.Restart(Stub.TvArgs("10.77.0.20", "Sala", "20_NIKEM_UHD", true));
                w.Shows("Sala de 2020\r\nTV pronta", 12);
            }
        }

        [Fact]
        public void InstallPutsTheAppOnTheTvAndOpensIt()
        {
            Settings.Set("codigo", "123456");
            using (Stub api = Stub.Api(out string url))
            using (Stub tv = Stub.Tv("10.77.0.20", "Sala", "20_NIKEM_UHD", true))
            using (Window w = new Window(url))
            {
                w.Shows("TV pronta. Escolha o app abaixo.");
                // The server restarts and forgets the session: signing enters again with the code.
                api.Restart();
                w.Click("Instalar DorvoTix TV");
                w.Shows("Pronto! DorvoTix TV instalado e aberto na TV.");
                tv.Saw("abriu DvTx000001.DorvoTix");
                // Every step number label must have turned into a check mark once the install
                // finished.
                Assert.All(w.Field<Label[]>("stepNum"), n => Assert.Equal("✓", w.On(() => n.Text)));
            }
        }

        [Fact]
        public void InstallForAnExpiredAccountSaysSo()
        {
            // A copy is used because the test edits it; the stub reads the file again on every
            // request, so the edit reaches only the sign call.
            string data = Path.Combine(Path.GetTempPath(), "revendedores.json");
            File.WriteAllText(data, File.ReadAllText(Wait.Data));
            Settings.Set("codigo", "123456");
            using (Stub api = Stub.Api(out string url, data))
            using (Stub tv = Stub.Tv("10.77.0.20", "Sala", "20_NIKEM_UHD", true))
            using (Window w = new Window(url))
            {
                w.Shows("TV pronta. Escolha o app abaixo.");
                // The Replace needs the exact spacing "\"contaOk\": true" and turns every
                // reseller's account to expired.
                File.WriteAllText(data, File.ReadAllText(Wait.Data).Replace("\"contaOk\": true", "\"contaOk\": false"));
                w.Click("Instalar DorvoTix TV");
                w.Shows("Não deu certo: A conta Samsung do revendedor expirou.");
                // The hint turns to RGB 255, 107, 107 and no install line is printed by the TV.
                Assert.Equal(Color.FromArgb(255, 107, 107), w.On(() => w.Field<Label>("appsHint").ForeColor));
                Assert.False(tv.Printed("instalou"));
            }
        }
    }
}
