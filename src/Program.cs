/*
 * Starts the client: it picks the API address, allows one running copy per login session, and runs
 * MainForm until it closes. Settings keeps the form's string values under a per-user registry key.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DorvoTix
{
    /// <summary>
    /// Get returns null when the key or value is missing, when the value is not a string, or on any
    /// error. Set writes null as "" and ignores errors, so callers clear a value by writing "" and
    /// test with IsNullOrEmpty.
    /// </summary>
    static class Settings
    {
        const string Key = @"Software\DorvoTix\Cliente";
        public static string Get(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
                {
                    return k == null ? null : k.GetValue(name) as string;
                }
            }
            catch { return null; }
        }
        public static void Set(string name, string value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
                {
                    k.SetValue(name, value ?? "");
                }
            }
            catch { }
        }
    }
}

namespace DorvoTix
{
    static class Program
    {
        // Endereço da API: configurado aqui, o aparelho do revendedor já vem pronto.
        // Para servidor próprio, passe --api= na execução, ou toque duas vezes
        // no título dentro do programa.
        public const string DefaultApi = "https://api.dorvotix.example";

        [STAThread]
        static void Main(string[] args)
        {
            string api = null;
            // Only the first --api= argument counts; "--api=X" gives X.
            foreach (string a in args)
            {
                if (a.StartsWith("--api=")) { api = a.Substring(6); break; }
            }
            // Priority: command-line argument, then saved setting, then the built-in default; a
            // blank result, such as "--api=" or a cleared setting, falls back to the default.
            if (api == null) api = Settings.Get("api") ?? DefaultApi;
            if (String.IsNullOrWhiteSpace(api)) api = DefaultApi;

            bool created;
            // The Local\ prefix scopes the mutex to the current login session; created is false
            // when another copy already holds it, and the using block holds it until Run returns.
            using (Mutex guard = new Mutex(true, @"Local\VelleFen", out created))
            {
                if (!created)
                {
                    MessageBox.Show("O DorvoTix Cliente já está aberto.", "DorvoTix Cliente");
                    return;
                }
                Run(api);
            }
        }

        static void Run(string api)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(api));
        }
    }
}
