using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DorvoTix
{
    /// <summary>
    /// Finds Samsung TVs on this PC's /24 through the TV's web API on port 8001, and tells what a
    /// TV still needs before an install over sdb (port 26101).
    /// </summary>
    static class TvScan
    {
        /// <summary>
        /// The first three parts of the last swept address, such as "10.77.0".
        /// </summary>
        public static string LastPrefix;
        /// <summary>
        /// Hosts of the last sweep whose port 8001 accepted or refused, TVs included.
        /// </summary>
        public static int LastAlive;

        // O IPv4 deste computador numa rede ligada, sem contar o loopback.
        public static string MyIp()
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)) return a.Address.ToString();
                }
            }
            return null;
        }

        public static bool Open(string host, int port, int ms) => Knock(host, port, ms).Result == true;

        /// <summary>
        /// True when the port accepted, false when the host refused it, null when nothing answered
        /// within ms.
        /// </summary>
        static async Task<bool?> Knock(string host, int port, int ms)
        {
            using (TcpClient c = new TcpClient())
            {
                Task t = c.ConnectAsync(host, port);
                if (await Task.WhenAny(t, Task.Delay(ms)).ConfigureAwait(false) != t) return null;
                if (!t.IsFaulted) return true;
                SocketException e = t.Exception.InnerException as SocketException;
                return e != null && e.SocketErrorCode == SocketError.ConnectionRefused ? false : (bool?)null;
            }
        }

        // Pergunta à TV quem ela é. Null quando não responde como TV Samsung.
        public static FoundTv Check(string ip)
        {
            Dictionary<string, object> device;
            try
            {
                HttpWebRequest q = (HttpWebRequest)WebRequest.Create("http://" + ip + ":8001/api/v2/");
                q.Timeout = 3000;
                q.Proxy = null;
                using (WebResponse r = q.GetResponse())
                using (StreamReader sr = new StreamReader(r.GetResponseStream()))
                {
                    device = (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd())["device"];
                }
            }
            catch { return null; }
            if (!(device.TryGetValue("type", out object type) && ("" + type).Contains("Samsung"))) return null;
            string model = device.TryGetValue("model", out object m) ? "" + m : "";
            return new FoundTv {
                Ip = ip,
                Name = device.TryGetValue("name", out object name) ? "" + name : null,
                // "20_NIKEM_UHD" é de 2020.
                Year = model.Length >= 2 && Char.IsDigit(model[0]) && Char.IsDigit(model[1]) ? "20" + model.Substring(0, 2) : null,
                DeveloperMode = device.TryGetValue("developerMode", out object dev) && "" + dev == "1",
                DeveloperIp = device.TryGetValue("developerIP", out object devIp) ? "" + devIp : "",
                SdbOpen = Open(ip, 26101, 1500)
            };
        }

        public static Readiness Of(FoundTv tv, string me)
        {
            if (!tv.DeveloperMode) return Readiness.NotDeveloper;
            if (tv.DeveloperIp != me) return Readiness.WrongIp;
            return tv.SdbOpen ? Readiness.Ready : Readiness.NeedsRestart;
        }

        /// <summary>
        /// Knocks on port 8001 of prefix.1 to prefix.254 all at once, so the sweep takes about
        /// 1.5 s, then asks each host that accepted whether it is a TV. pct gets 0 to 100.
        /// </summary>
        public static List<FoundTv> Scan(string me, Action<int> pct)
        {
            string prefix = me.Substring(0, me.LastIndexOf('.'));
            int knocked = 0;
            bool?[] answers = Task.WhenAll(Enumerable.Range(1, 254).Select(async i =>
            {
                bool? a = await Knock(prefix + "." + i, 8001, 1500).ConfigureAwait(false);
                pct(Interlocked.Increment(ref knocked) * 100 / 254);
                return a;
            })).Result;
            LastPrefix = prefix;
            LastAlive = answers.Count(a => a != null);
            return Enumerable.Range(1, 254).Where(i => answers[i - 1] == true).AsParallel().AsOrdered()
                .Select(i => Check(prefix + "." + i)).Where(t => t != null).ToList();
        }
    }
}
