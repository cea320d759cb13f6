using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace DorvoTix
{
    /// <summary>
    /// Installs a signed package on the TV over sdb (TCP 26101, ADB framing): a 24-byte header of
    /// six little-endian uint32 (command, arg0, arg1, data length, sum of data bytes, command ^
    /// 0xFFFFFFFF), then the data. Each service opens with OPEN, the device answers OKAY, and every
    /// WRTE is answered with OKAY.
    /// </summary>
    static class TvInstall
    {
        const uint CNXN = 0x4E584E43, OPEN = 0x4E45504F, OKAY = 0x59414B4F, WRTE = 0x45545257, CLSE = 0x45534C43;
        // Onde o pacote fica na TV até ser instalado.
        const string Folder = "/home/owner/share/tmp/sdk_tools/tmp/";

        public static void Run(string ip, Action<string> status, Func<string, (string boundary, byte[] data)> sign)
        {
            status("Conectando na TV…");
            using (TcpClient c = new TcpClient())
            {
                c.Connect(ip, 26101);
                // A TV that stops answering fails the install instead of holding it forever.
                c.ReceiveTimeout = 60000;
                Stream s = c.GetStream();
                Send(s, CNXN, 0x02000000, 262144, Encoding.ASCII.GetBytes("host::\0"));
                if (Read(s).cmd != CNXN) throw new IOException("a TV não aceitou a conexão.");

                status("Lendo a identificação da TV…");
                string duid = Shell(s, 1, "0 getduid").Trim();

                status("Preparando o app para esta TV…");
                var (boundary, data) = sign(duid);
                // Latin-1 keeps one char per byte, so positions in the text are positions in data.
                string text = Encoding.GetEncoding("ISO-8859-1").GetString(data);
                int head = text.IndexOf("\r\n\r\n");
                string app = Regex.Match(text.Substring(0, head), "filename=\"?([^\"\r\n]+)\\.wgt").Groups[1].Value;
                byte[] wgt = data.Skip(head + 4).Take(text.IndexOf("\r\n--" + boundary, head) - head - 4).ToArray();

                status("Enviando o app para a TV…");
                string path = Folder + app + ".wgt";
                Push(s, 2, wgt, path);

                status("Instalando na TV…");
                string o = Shell(s, 3, "0 vd_appinstall " + app + " " + path);
                if (!o.Contains("install completed") || o.Contains("failed")) throw new IOException("a TV recusou o app: " + Last(o));

                status("Abrindo o app na TV…");
                o = Shell(s, 4, "0 was_execute " + app);
                if (o.Contains("failed")) throw new IOException("a TV não abriu o app: " + Last(o));
            }
        }

        static string Last(string output) => output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";

        // Roda um comando na TV e devolve o que ele escreveu.
        static string Shell(Stream s, uint local, string command)
        {
            uint remote = Open(s, local, "shell:" + command);
            StringBuilder o = new StringBuilder();
            for (var m = Read(s); m.cmd != CLSE; m = Read(s))
            {
                o.Append(Encoding.UTF8.GetString(m.data));
                Send(s, OKAY, local, remote, new byte[0]);
            }
            Log.Write("TV: " + command + ": " + o.ToString().Trim());
            return o.ToString();
        }

        // Envia o arquivo pelo serviço sync: SEND, DATA em pedaços de até 64 KiB, DONE, QUIT.
        static void Push(Stream s, uint local, byte[] file, string path)
        {
            uint remote = Open(s, local, "sync:");
            Sync(s, local, remote, "SEND", Encoding.UTF8.GetBytes(path + ",0644"));
            for (int at = 0; at < file.Length; at += 65536) Sync(s, local, remote, "DATA", file.Skip(at).Take(65536).ToArray());
            Sync(s, local, remote, "DONE", new byte[0], (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var answer = Read(s);
            Send(s, OKAY, local, remote, new byte[0]);
            if (Encoding.ASCII.GetString(answer.data, 0, 4) != "OKAY") throw new IOException("a TV não recebeu o app: " + Encoding.UTF8.GetString(answer.data, 8, answer.data.Length - 8));
            Sync(s, local, remote, "QUIT", new byte[0]);
            if (Read(s).cmd != CLSE) throw new IOException("a TV não fechou o envio.");
        }

        /// <summary>
        /// One sync message: the 4-letter id, then n (the payload's length unless given), then
        /// the payload.
        /// </summary>
        static void Sync(Stream s, uint local, uint remote, string id, byte[] payload, uint? n = null)
        {
            Send(s, WRTE, local, remote, Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(n ?? (uint)payload.Length)).Concat(payload).ToArray());
            if (Read(s).cmd != OKAY) throw new IOException("a TV não confirmou o envio.");
        }

        static uint Open(Stream s, uint local, string service)
        {
            Send(s, OPEN, local, 0, Encoding.ASCII.GetBytes(service + "\0"));
            var m = Read(s);
            if (m.cmd != OKAY) throw new IOException("a TV recusou o serviço " + service);
            return m.arg0;
        }

        static void Send(Stream s, uint cmd, uint arg0, uint arg1, byte[] data)
        {
            byte[] h = new uint[] { cmd, arg0, arg1, (uint)data.Length, (uint)data.Sum(b => b), cmd ^ 0xFFFFFFFF }.SelectMany(BitConverter.GetBytes).ToArray();
            s.Write(h, 0, h.Length);
            s.Write(data, 0, data.Length);
        }

        static (uint cmd, uint arg0, byte[] data) Read(Stream s)
        {
            byte[] h = Fill(s, 24);
            return (BitConverter.ToUInt32(h, 0), BitConverter.ToUInt32(h, 4), Fill(s, (int)BitConverter.ToUInt32(h, 12)));
        }

        static byte[] Fill(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, k; got < n; got += k)
            {
                if ((k = s.Read(b, got, n - got)) == 0) throw new IOException("a TV fechou a conexão.");
            }
            return b;
        }
    }
}
