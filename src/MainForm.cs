/*
 * Runs a three-step window: a six-digit reseller code opens an API session, a network scan or a
 * typed address picks a TV whose readiness is checked, and a button per app installs it on the
 * ready TV. Network and API work runs on thread-pool threads or a background watcher thread, which
 * write shared fields such as session, tvIp, installing and done and pass control changes back
 * through Ui. Show records the TV state and redraws the TV card, and RefreshSteps works out the
 * highlighted step from session, done and readiness. The code, session token, TV address and API
 * address persist through Settings, so a restart resumes where it stopped.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DorvoTix
{
    public class MainForm : Form
    {
        /// <summary>
        /// The starting address, offered by AskApi when no address is saved; api itself can later
        /// be replaced by an Api for another address.
        /// </summary>
        readonly string apiBase;
        Api api;

        // Tema escuro com acento dourado.
        static readonly Color Bg = Color.FromArgb(14, 16, 20);
        static readonly Color Surface = Color.FromArgb(23, 26, 33);
        static readonly Color Soft = Color.FromArgb(31, 35, 44);
        static readonly Color Line = Color.FromArgb(42, 47, 59);
        static readonly Color Fg = Color.FromArgb(243, 244, 246);
        static readonly Color Muted = Color.FromArgb(154, 163, 178);
        static readonly Color Amber = Color.FromArgb(255, 176, 32);
        static readonly Color Ink = Color.FromArgb(20, 17, 10);
        static readonly Color Ok = Color.FromArgb(52, 209, 122);
        static readonly Color Warn = Color.FromArgb(255, 176, 32);
        static readonly Color Danger = Color.FromArgb(255, 107, 107);
        static readonly Color OkBg = Color.FromArgb(17, 38, 26);
        static readonly Color AmberBg = Color.FromArgb(42, 33, 16);

        /// <summary>
        /// Written from pool threads (ShowSession, CodeError, SignWithRetry) and read on the UI
        /// thread, so each access sees the latest reference.
        /// </summary>
        volatile Api.Session session;      // sessão aberta com o código do revendedor
        FoundTv tv;                        // TV encontrada na busca
        volatile string tvIp;              // a TV escolhida (ou digitada)
        volatile bool installing;
        volatile bool closing;
        volatile bool done;
        /// <summary>
        /// Null means no TV has been checked yet, or the last check is still pending; Install
        /// refuses anything but Ready.
        /// </summary>
        Readiness? readiness;              // se a TV está pronta
        /// <summary>
        /// Used with Interlocked.Exchange, so a second Scan while one is running returns at once
        /// instead of starting a parallel sweep.
        /// </summary>
        int scanning;                      // 1 enquanto uma busca de rede roda
        /// <summary>
        /// The title and guide from the last Show, reused when a scan ends with a TV already chosen
        /// and in Install's not-ready message.
        /// </summary>
        string title = "Procurando sua TV…";
        string guide = "Deixe o computador no mesmo Wi-Fi da TV e a TV ligada.";
        /// <summary>
        /// Set from Guide.Text in RefreshTv, and forced off by Show whenever there is no checked TV
        /// or the TV is ready.
        /// </summary>
        bool showIp;                      // o IP do computador, só quando a TV não acha a rede

        /// <summary>
        /// Replaced as a whole by each scan; Show builds the list buttons from it.
        /// </summary>
        System.Collections.Generic.List<FoundTv> tvs = new System.Collections.Generic.List<FoundTv>();
        Label codeError, tvTitle, tvGuide, hostIp, statusLabel, vendorLabel, appsHint;
        Label[] stepNum, stepText;
        FlowLayoutPanel codeBox, enteredBox, manualBox, appsBox, tvList;
        Button enterButton;
        TextBox ipBox, codeBox6;

        /// <summary>
        /// Build must run before Start, which waits for Shown, because Start and the threads it
        /// launches write straight into the controls Build creates.
        /// </summary>
        public MainForm(string apiBase)
        {
            this.apiBase = apiBase;
            api = new Api(apiBase);
            Text = "DorvoTix Cliente";
            // If the icon can't be read, the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Bg;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(560, 760);
            MinimumSize = new Size(480, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Build();
            Shown += (s, e) => Start();
            HandleCreated += (s, e) =>
            {
                // Barra de título escura, no tom do app.
                try
                {
                    int dark = 1;
                    DwmSetWindowAttribute(Handle, 20, ref dark, 4);
                }
                catch { }
            };
            // Durante a execução, impede o Windows de dormir e de apagar a tela,
            // o que cortaria a conexão no meio da instalação.
            try
            {
                // With ES_CONTINUOUS the request stays in force for this thread until another call
                // changes it, rather than only resetting the idle timer once.
                SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
            }
            catch { }
            FormClosing += (s, e) =>
            {
                // From here on Ui drops every queued update and WatchLoop stops at its next
                // wake-up, so background threads don't touch a closing form.
                closing = true;
            };
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);

        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint flags);
        const uint ES_CONTINUOUS = 0x80000000;
        const uint ES_SYSTEM_REQUIRED = 0x00000001;
        const uint ES_DISPLAY_REQUIRED = 0x00000002;

        /// <summary>
        /// A height of 0 in MaximumSize leaves height open, so an AutoSize label wraps at 500 px
        /// and grows downward.
        /// </summary>
        Label L(string t, float size = 10f, bool bold = false, Color? color = null) => new Label {
            Text = t,
            ForeColor = color ?? Fg,
            Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            Margin = new Padding(0, 4, 0, 4)
        };

        Label Cap(string t) => L(t.ToUpperInvariant(), 8.5f, true, Muted);

        /// <summary>
        /// primary takes precedence over perigo: primary gives amber with dark text, perigo alone
        /// gives a danger-red outline and text, and neither gives the soft grey style.
        /// </summary>
        Button B(string t, bool primary, EventHandler click, bool perigo = false, int width = 500)
        {
            Button b = new Button {
                Text = t,
                Width = width,
                Height = 42,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                BackColor = primary ? Amber : perigo ? Surface : Soft,
                ForeColor = primary ? Ink : perigo ? Danger : Fg,
                Margin = new Padding(0, 8, 8, 0),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = primary ? Amber : perigo ? Danger : Line;
            b.FlatAppearance.BorderSize = 1;
            b.Click += click;
            return b;
        }

        /// <summary>
        /// 528 is the 560 px client width minus the page's 16 px padding on each side.
        /// </summary>
        FlowLayoutPanel Card(params Control[] cs)
        {
            FlowLayoutPanel f = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                BackColor = Surface,
                Padding = new Padding(16),
                Margin = new Padding(0, 0, 0, 12),
                Width = 528,
                MinimumSize = new Size(528, 0)
            };
            f.Controls.AddRange(cs);
            return f;
        }

        FlowLayoutPanel Row(params Control[] cs)
        {
            FlowLayoutPanel f = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0)
            };
            f.Controls.AddRange(cs);
            return f;
        }

        /// <summary>
        /// Example for i = 2: steps 1 and 2 show a green ✓, step 3 keeps its number in amber and
        /// bold, and i = 3 ticks all three with none highlighted.
        /// </summary>
        void SetStep(int i)
        {
            Ui(delegate
            {
                for (int k = 0; k < stepNum.Length; k++)
                {
                    stepNum[k].Text = k < i ? "✓" : (k + 1).ToString();
                    stepNum[k].BackColor = k == i ? Amber : Surface;
                    stepNum[k].ForeColor = k == i ? Ink : (k < i ? Ok : Muted);
                    stepText[k].ForeColor = k <= i ? Fg : Muted;
                    stepText[k].Font = new Font("Segoe UI", 10f, k == i ? FontStyle.Bold : FontStyle.Regular);
                }
            });
        }

        void RefreshSteps()
        {
            // Maps the state to a step: no session gives 0, a finished install gives 3, a ready TV
            // gives 2, and otherwise 1.
            int i = session == null ? 0 : (done ? 3 : (readiness == Readiness.Ready ? 2 : 1));
            SetStep(i);
        }

        // Uma rolagem só, sem fundo em volta de nada: as caixas já são o painel.
        void Build()
        {
            // Every control is created once here; later code only changes text, visibility and the
            // contents of tvList and appsBox.
            FlowLayoutPanel page = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(16),
                BackColor = Bg
            };

            Label brand = L("DorvoTix", 20f, true);
            // A double-click on the brand label is the only way into the API address dialog.
            brand.DoubleClick += (s, e) => AskApi();
            page.Controls.Add(brand);
            page.Controls.Add(L("Instale o app na sua TV Samsung", 10f, false, Muted));

            string[] wording = {
                "Digite o código do seu revendedor",
                "Prepare a TV (modo desenvolvedor)",
                "Escolha o app e instale"
            };
            stepNum = new Label[3];
            stepText = new Label[3];
            FlowLayoutPanel steps = Card(Cap("Como funciona"));
            for (int i = 0; i < 3; i++)
            {
                stepNum[i] = new Label {
                    Width = 26,
                    Height = 26,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Margin = new Padding(0, 4, 10, 4)
                };
                stepText[i] = L(wording[i]);
                stepText[i].MaximumSize = new Size(450, 0);
                stepText[i].Margin = new Padding(0, 7, 0, 4);
                steps.Controls.Add(Row(stepNum[i], stepText[i]));
            }
            page.Controls.Add(steps);

            // 1. O código do revendedor, de 6 números.
            codeBox6 = new TextBox {
                Width = 496,
                Font = new Font("Consolas", 26f, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center,
                MaxLength = 6,
                Margin = new Padding(0, 8, 0, 0),
                BackColor = Soft,
                ForeColor = Amber,
                BorderStyle = BorderStyle.FixedSingle,
                Text = Settings.Get("codigo") ?? ""
            };
            // Enter in the code box submits like the button; SuppressKeyPress stops the key from
            // reaching the TextBox.
            codeBox6.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; EnterCode(); } };
            codeError = L("", 10f, false, Danger);
            codeError.Visible = false;
            // The button also works as the busy flag: EnterCode disables it while a request runs.
            enterButton = B("Continuar", true, (s, e) => EnterCode(), width: 500);

            codeBox = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0)
            };
            codeBox.Controls.Add(L("Peça o código de 6 números ao seu revendedor.", 10f, false, Muted));
            codeBox.Controls.Add(codeBox6);
            codeBox.Controls.Add(codeError);
            codeBox.Controls.Add(enterButton);

            vendorLabel = L("", 13f, true, Ok);
            enteredBox = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0),
                Visible = false
            };
            enteredBox.Controls.Add(vendorLabel);
            enteredBox.Controls.Add(B("Usar outro código", false, (s, e) => ForgetCode(), width: 500));

            page.Controls.Add(Card(Cap("Código do revendedor"), codeBox, enteredBox));

            // 2. A TV.
            tvTitle = L(title, 13f, true, Warn);
            tvGuide = L(guide);
            hostIp = new Label {
                Font = new Font("Consolas", 26f, FontStyle.Bold),
                ForeColor = Amber,
                BackColor = Soft,
                TextAlign = ContentAlignment.MiddleCenter,
                Width = 496,
                Height = 64,
                Visible = false
            };
            tvList = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0) };

            ipBox = new TextBox { Width = 496, Font = new Font("Segoe UI", 11f), Margin = new Padding(0, 8, 0, 0), BackColor = Soft, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle };
            manualBox = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0), Visible = false };
            manualBox.Controls.Add(L("O IP aparece na TV em Configurações > Geral > Rede > Status da rede.", 9f, false, Muted));
            manualBox.Controls.Add(ipBox);
            // Blank input is ignored; Select trims again and saves the value.
            manualBox.Controls.Add(B("Usar este IP", true, (s, e) => {
                string v = ipBox.Text.Trim();
                if (v.Length > 0) Select(v);
            }));

            // The second button only toggles the manual IP panel; the address is used when its own
            // button is pressed.
            page.Controls.Add(Card(Cap("Sua TV"), tvTitle, tvGuide, hostIp, tvList,
                Row(B("Procurar de novo", false, (s, e) => Scan(), width: 244), B("Digitar o IP", false, (s, e) => manualBox.Visible = !manualBox.Visible, width: 244)),
                manualBox));

            // 3. Os apps.
            appsHint = L("Digite o código do revendedor para ver os apps.", 10f, false, Muted);
            appsBox = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0) };
            statusLabel = L("", 10f);
            page.Controls.Add(Card(Cap("Instalar na TV"), appsHint, appsBox, statusLabel));

            Controls.Add(page);

            // Starts with step 1 highlighted, before any session or TV exists.
            SetStep(0);
        }

        // Endereço da API: o aparelho já vem configurado, isto é para troca em servidor próprio.
        void AskApi()
        {
            // Saving replaces api and clears the saved token, so Resume finds no token, skips Info
            // and enters the saved code again against the new address.
            using (Form w = new Form
            {
                Text = "Endereço da API",
                ClientSize = new Size(420, 90),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog
            })
            {
                TextBox box = new TextBox { Text = Settings.Get("api") ?? apiBase, Width = 396, Left = 12, Top = 12 };
                Button ok = new Button { Text = "Salvar", Left = 12, Top = 48, DialogResult = DialogResult.OK };
                w.Controls.Add(box);
                w.Controls.Add(ok);
                w.AcceptButton = ok;
                if (w.ShowDialog(this) == DialogResult.OK)
                {
                    Settings.Set("api", box.Text.Trim());
                    api = new Api(box.Text.Trim());
                    Settings.Set("sessao", "");
                    if (!string.IsNullOrEmpty(Settings.Get("codigo"))) Resume();
                }
            }
        }

        /// <summary>
        /// BeginInvoke queues without waiting, so pool threads never block on the UI. Actions are
        /// dropped once closing, and marshalling errors are swallowed; on the UI thread the action
        /// runs at once and its exceptions are swallowed too.
        /// </summary>
        void Ui(Action a)
        {
            if (closing || IsDisposed) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch { }
        }

        void Status(string s)
        {
            Ui(() => statusLabel.Text = s);
        }

        // --- ao abrir: IP, TV salva, e conta salva restaura sozinha ---

        void Start()
        {
            // The saved TV is selected before the scan starts, so the scan finds tvIp set and
            // keeps that TV instead of replacing it with its own pick.
            hostIp.Text = TvScan.MyIp() ?? "?";
            string saved = Settings.Get("tv");
            if (!string.IsNullOrEmpty(saved)) Select(saved);
            Scan();
            if (!string.IsNullOrEmpty(Settings.Get("codigo"))) Resume();
            // Acompanha a TV em segundo plano: se ela ligar depois, o programa
            // confere de novo sozinho, sem o revendedor ter que apertar nada.
            new Thread(WatchLoop) { IsBackground = true }.Start();
        }

        // --- a TV ---
        void Scan()
        {
            string me = TvScan.MyIp();
            // Without a local address there is no subnet to sweep, so only the Wi-Fi hint is
            // shown.
            if (me == null)
            {
                Show(null, null, "Conecte o computador no Wi-Fi", "O computador precisa estar no mesmo Wi-Fi da TV.");
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The guard is taken inside the pool delegate: a second call queues fine but exits
                // here if a sweep is still running.
                if (Interlocked.Exchange(ref scanning, 1) == 1) return;
                // Progress texts appear only while no TV is chosen, so they never overwrite the
                // state of a chosen TV.
                if (tvIp == null) Show(null, null, "Procurando sua TV…", "Aguarde, procurando a TV nesta rede… Não feche o programa: leva até 1 minuto.");
                System.Collections.Generic.List<FoundTv> found;
                try { found = TvScan.Scan(me, (pct) => { if (tvIp == null) Show(null, null, "Procurando sua TV…", "Aguarde, procurando a TV nesta rede… " + pct + "%. " + "Não feche o programa: leva até 1 minuto."); }); }
                finally { scanning = 0; }
                tvs = found;
                if (found.Count == 0) Status("Busca em " + TvScan.LastPrefix + ".x: " + TvScan.LastAlive + " aparelho(s) responderam, nenhuma TV Samsung.");
                // With a TV already chosen, this only redraws with the stored state so the list
                // picks up the new results.
                if (tvIp != null) { Show(tv, readiness, title, guide); return; }
                // One TV is checked automatically; with several, Show lists a button for each
                // because tvs.Count is above 1.
                if (found.Count == 1) Select(found[0].Ip);
                else if (found.Count == 0) Show(null, null, "Nenhuma TV Samsung achada", Guide.NoTv(TvScan.LastAlive, TvScan.LastPrefix));
                else Show(null, null, "Escolha a TV", "Achei mais de uma TV Samsung nesta rede.");
            });
        }

        // Acompanha a TV em segundo plano: a TV reinicia depois da instalação,
        // ou ainda não estava pronta. Enquanto não estiver pronta, o programa
        // confere de novo sozinho a cada poucos segundos.
        void WatchLoop()
        {
            while (!closing)
            {
                // Polls every 4 s, skipping while installing, with no TV, or once ready. RefreshTv
                // errors are swallowed so the loop keeps running.
                Thread.Sleep(4000);
                // Also skipped while tvIp is null, since RefreshTv would return without doing
                // anything.
                if (installing || tvIp == null || readiness == Readiness.Ready) continue;
                try { RefreshTv(); } catch { }
            }
        }

        void Select(string ip)
        {
            // The address is saved before the check, so a restart comes back to this TV even if
            // the TV is off now.
            tvIp = ip.Trim();
            Settings.Set("tv", tvIp);
            Ui(() => ipBox.Text = tvIp);
            // Clears tv and readiness to null right away, so Install refuses until the new check
            // reports Ready.
            Show(null, null, "Conferindo a TV…", "");
            ThreadPool.QueueUserWorkItem(delegate { try { RefreshTv(); } catch { } });
        }

        void RefreshTv()
        {
            // The address is read once, so a Select running at the same time can't change the
            // target partway through the check.
            string target = tvIp;
            if (target == null) return;
            string me = TvScan.MyIp();
            // For an "ip:port" entry, only that host and port are probed: open gives NotDeveloper,
            // closed gives Unknown. A port that is not a number is shown as an invalid address.
            if (target.Contains(":"))
            {
                if (!int.TryParse(target.Split(':')[1], out int port)) { Show(null, null, "Endereço inválido", "Depois dos dois-pontos vem a porta, só com números."); return; }
                bool open = TvScan.Open(target.Split(':')[0], port, 1500);
                FoundTv t = new FoundTv { Ip = target, Name = "TV (" + target + ")", SdbOpen = open };
                Readiness rr = open ? Readiness.NotDeveloper : Readiness.Unknown;
                var (ti2, gu2, _) = Guide.Text(t, rr);
                Show(t, rr, ti2, gu2);
                return;
            }
            FoundTv v = TvScan.Check(target);
            // A null readiness keeps the watcher polling every 4 s, which picks the TV up again
            // once it answers.
            if (v == null) { Show(null, null, "Aguardando a TV…", "Não encontro a TV em " + target + " agora. Se ela está reiniciando, espere ligar: o programa confere sozinho. Se trocou de rede, procure de novo."); return; }
            // Readiness is judged from the check result together with this computer's address.
            Readiness r = TvScan.Of(v, me);
            var (ti, gu, showsIp) = Guide.Text(v, r);
            showIp = showsIp;
            Show(v, r, ti, gu);
        }

        void Show(FoundTv t, Readiness? r, string ti, string gu)
        {
            // The state fields are stored before the UI update is queued, so background readers
            // such as Install, Scan and RefreshSteps see the new state at once.
            tv = t;
            readiness = r;
            title = ti;
            guide = gu;
            // Sem TV conferida, ou pronta para uso: o IP do computador não serve para nada, some.
            if (r == null || r == Readiness.Ready) showIp = false;
            Ui(() =>
            {
                // Example: Name null and Year 2020 give "TV Samsung de 2020"; a null Year leaves
                // just the name.
                string name = t == null ? null : (t.Name ?? "TV Samsung") + (t.Year != null ? " de " + t.Year : "");
                // The name goes on top only for a checked TV; a pending or failed check shows the
                // title alone.
                tvTitle.Text = (name != null && r != null) ? name + "\r\n" + ti : ti;
                tvTitle.ForeColor = r == Readiness.Ready ? Ok : Warn;
                // For a ready TV the guide is replaced by a prompt that depends on whether a
                // session exists yet.
                tvGuide.Text = r == Readiness.Ready ? (session == null ? "TV pronta. Digite o código do revendedor acima." : "TV pronta. Escolha o app abaixo.") : gu;
                hostIp.Text = TvScan.MyIp() ?? "?";
                hostIp.Visible = showIp;

                // The old buttons are disposed with their fonts, since the watcher redraws this list
                // every few seconds.
                foreach (Control c in tvList.Controls.Cast<Control>().ToArray()) { Font f = c.Font; c.Dispose(); f.Dispose(); }
                tvList.Controls.Clear();
                // The list shows while no TV is chosen or when the scan found more than one, so a
                // single chosen TV hides it.
                if (tvIp == null || tvs.Count > 1)
                {
                    foreach (FoundTv f in tvs)
                    {
                        // Copied to a local, so each button's handler selects its own address.
                        string ip = f.Ip;
                        tvList.Controls.Add(B((f.Name ?? "TV Samsung") + " · " + ip, false, (sender, e) => Select(ip)));
                    }
                }

                Api.Session s = session;
                // Changed only for a session whose account is valid, so the expired-account text
                // from ShowSession stays put.
                if (s != null && s.ContaOk) appsHint.Text = r == Readiness.Ready ? "Clique no app para instalar na TV." : "Os apps ficam prontos para instalar assim que a TV estiver preparada (passo 2).";
            });
            RefreshSteps();
        }

        // --- o código do revendedor ---
        void EnterCode()
        {
            // Non-digits are stripped before the length check: "12-34 56" becomes "123456", while
            // "12-34" gives 4 digits and the error.
            string code = new string((codeBox6.Text ?? "").Where(Char.IsDigit).ToArray());
            if (code.Length != 6) { CodeError("O código tem 6 números."); return; }
            // EnterCode runs only on the UI thread, from the key and the button, so checking and
            // disabling the button can't race; a disabled button means a request is already
            // running.
            if (!enterButton.Enabled) return;
            enterButton.Enabled = false;
            enterButton.Text = "Conferindo…";
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Api.Session s = api.Enter(code);
                    // The code and token are saved only after Enter succeeds, so a wrong code
                    // never replaces a good saved one.
                    Settings.Set("codigo", code);
                    Settings.Set("sessao", s.Token);
                    ShowSession(s);
                }
                catch (Exception ex)
                {
                    // CodeError also clears the session, putting the steps back to 1.
                    CodeError(ex.Message);
                }
                finally
                {
                    // Restored in the finally, after success or failure alike.
                    Ui(() => { enterButton.Enabled = true; enterButton.Text = "Continuar"; });
                }
            });
        }

        // Entra ao abrir o programa (o código e a sessão vêm salvos).
        void Resume()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Read on the pool thread, since ForgetCode may have cleared the code after this
                // was queued.
                string code = Settings.Get("codigo");
                if (string.IsNullOrEmpty(code)) return;
                try
                {
                    Api.Session s = null;
                    string tok = Settings.Get("sessao");
                    if (!string.IsNullOrEmpty(tok))
                    {
                        // A rejected saved token falls through to entering the code again; any
                        // other error goes to CodeError.
                        try { s = api.Info(tok); }
                        catch (Api.UnauthorizedException) { s = null; }
                    }
                    if (s == null)
                    {
                        s = api.Enter(code);
                        Settings.Set("sessao", s.Token);
                    }
                    ShowSession(s);
                }
                catch (Exception ex)
                {
                    CodeError(ex.Message);
                }
            });
        }

        // Tira o código da tela e do aparelho: o próximo revendedor digita o dele.
        void ForgetCode()
        {
            // The settings are cleared first, so a restart won't resume the old reseller.
            Settings.Set("codigo", "");
            Settings.Set("sessao", "");
            session = null;
            done = false;
            Ui(() =>
            {
                codeBox6.Text = "";
                codeBox.Visible = true;
                enteredBox.Visible = false;
                appsBox.Controls.Clear();
                appsHint.Text = "Digite o código do revendedor para ver os apps.";
                appsHint.ForeColor = Muted;
                statusLabel.Text = "";
            });
            RefreshSteps();
        }

        /// <summary>
        /// Clearing the session makes Install refuse and puts the steps back to 1.
        /// </summary>
        void CodeError(string msg)
        {
            session = null;
            Ui(() =>
            {
                codeBox.Visible = true;
                enteredBox.Visible = false;
                codeError.Text = msg;
                codeError.Visible = true;
            });
            RefreshSteps();
        }

        void ShowSession(Api.Session s)
        {
            // Set before the UI update, so Install can proceed as soon as this returns.
            session = s;
            Ui(() =>
            {
                codeError.Visible = false;
                codeBox.Visible = false;
                enteredBox.Visible = true;
                vendorLabel.Text = "Revendedor: " + s.Revendedor;
                appsBox.Controls.Clear();

                // With the reseller's account expired, no app buttons are created, so nothing can
                // be installed.
                if (!s.ContaOk)
                {
                    appsHint.Text = "A conta Samsung do seu revendedor expirou. Peça para ele abrir o DorvoTix Master e entrar de novo na conta Samsung.";
                    appsHint.ForeColor = Danger;
                    return;
                }
                appsHint.ForeColor = Muted;
                appsHint.Text = readiness == Readiness.Ready ? "Clique no app para instalar na TV." : "Os apps ficam prontos para instalar assim que a TV estiver preparada (passo 2).";

                foreach (Api.AppInfo app in s.Apps)
                {
                    // Each loop pass has its own app variable, so each button installs its own
                    // app.
                    appsBox.Controls.Add(B("Instalar " + app.Title, true, (sender, e) => Install(app)));
                }
            });
            RefreshSteps();
        }

        // --- a instalação ---

        void Install(Api.AppInfo app)
        {
            // Session and address are read once, so changes during the install don't affect this
            // run. Install is called from button clicks on the UI thread, so the installing check
            // below can't race.
            Api.Session s = session;
            if (s == null) { Status("Digite o código do revendedor primeiro."); return; }
            string ip = tvIp;
            if (ip == null) { Status("Escolha a TV primeiro."); return; }
            if (readiness != Readiness.Ready) { Status("A TV ainda não está pronta: " + title); return; }
            if (installing) return;
            installing = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Run receives Status for progress and a callback that asks the API to sign
                    // this app for the value Run passes in.
                    TvInstall.Run(ip, Status, duid => SignWithRetry(s, app.Id, duid));
                    done = true;
                    Status("Pronto! " + app.Title + " instalado e aberto na TV.");
                }
                catch (Exception ex)
                {
                    Status("Não deu certo: " + ex.Message);
                    // Errors containing "expirou" are also shown in red in the apps hint.
                    if (ex.Message.Contains("expirou")) Ui(() => { appsHint.Text = ex.Message; appsHint.ForeColor = Danger; });
                }
                finally
                {
                    // The TV is checked again after each attempt, and WatchLoop resumes polling,
                    // because installing is cleared first.
                    installing = false;
                    try { RefreshTv(); } catch { }
                    RefreshSteps();
                }
            });
        }

        // Se a sessão expirou no meio, entra de novo com o código guardado e tenta de novo.
        (string boundary, byte[] data) SignWithRetry(Api.Session s, string app, string duid)
        {
            try
            {
                // Only one retry: a second UnauthorizedException, or any other error, reaches
                // Install's catch.
                return api.Sign(s.Token, app, duid);
            }
            catch (Api.UnauthorizedException)
            {
                string code = Settings.Get("codigo");
                if (string.IsNullOrEmpty(code)) throw new IOException("Digite de novo o código do seu revendedor.");
                Api.Session fresh = api.Enter(code);
                Settings.Set("sessao", fresh.Token);
                // The fresh session replaces the shared one, so later installs use the new token.
                session = fresh;
                return api.Sign(fresh.Token, app, duid);
            }
        }
    }
}
