// Stand-in for a Samsung TV, which is not here. Listens on the IP from its command line: the web
// API on port 8001 with its name, model, developer mode and developer IP; the sdb port 26101 only
// in developer mode and not while a restart is pending. Over sdb: 0 getduid, pushes into a
// temporary folder, 0 vd_appinstall (only a package whose signature1.xml names this TV's DUID)
// and 0 was_execute. It prints what it installed and opened. A real TV is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DorvoTix.Stubs
{
    static class TvStub
    {
        const uint CNXN = 0x4E584E43, OPEN = 0x4E45504F, OKAY = 0x59414B4F, WRTE = 0x45545257, CLSE = 0x45534C43;
        static string Duid, Folder;
        static readonly HashSet<string> Installed = new HashSet<string>();

        public static void Run(string ip, string name, string model, string duid, bool developer, string developerIp, bool restartPending)
        {
            Duid = duid;
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tv-" + ip)).FullName;
            byte[] about = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new {
                device = new { name, model, developerMode = developer ? "1" : "0", developerIP = developerIp, type = "Samsung SmartTV" }
            }));
            HttpListener web = new HttpListener();
            web.Prefixes.Add("http://" + ip + ":8001/");
            web.Start();
            if (developer && !restartPending)
            {
                TcpListener sdb = new TcpListener(IPAddress.Parse(ip), 26101);
                sdb.Start();
                new Thread(() => { while (true) { TcpClient c = sdb.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
            }
            Console.WriteLine("TV (stand-in) " + name + " em " + ip + ": modo desenvolvedor " + (developer ? "ligado para " + developerIp : "desligado") + (restartPending ? ", esperando reiniciar" : ""));
            while (true)
            {
                HttpListenerResponse r = web.GetContext().Response;
                r.ContentType = "application/json";
                r.OutputStream.Write(about, 0, about.Length);
                r.Close();
            }
        }

        static void Serve(TcpClient c)
        {
            using (c)
            {
                BinaryReader r = new BinaryReader(c.GetStream());
                BinaryWriter w = new BinaryWriter(c.GetStream());
                try
                {
                    if (Read(r).cmd != CNXN) return;
                    Send(w, CNXN, 0x02000000, 262144, "device::\0");
                    for (uint local = 1; ; local++)
                    {
                        var open = Read(r);
                        string service = Encoding.ASCII.GetString(open.data).TrimEnd('\0');
                        Send(w, OKAY, local, open.arg0, "");
                        if (service == "sync:") Receive(r, w, local, open.arg0);
                        else
                        {
                            // The whole output goes out in one WRTE once the command ends, while a
                            // real device can split shell output over several WRTE messages.
                            // TvInstall.Shell handles both cases by reading until CLSE.
                            Send(w, WRTE, local, open.arg0, Shell(service.Substring("shell:".Length).Split(' ')));
                            if (Read(r).cmd != OKAY) return;
                        }
                        Send(w, CLSE, local, open.arg0, "");
                    }
                }
                catch (EndOfStreamException) { }
            }
        }

        static string Shell(string[] command)
        {
            switch (command[1])
            {
                case "getduid":
                    return Duid + "\n";
                case "vd_appinstall":
                    string signature;
                    using (ZipArchive z = ZipFile.OpenRead(Path.Combine(Folder, Path.GetFileName(command[3]))))
                    using (StreamReader s = new StreamReader(z.GetEntry("signature1.xml").Open())) signature = s.ReadToEnd();
                    // Only the DUID text is looked for here, while a real TV checks the author and
                    // distributor signatures and their certificates, so a package this stub
                    // installs can still be refused by a real TV.
                    if (!signature.Contains("<DUID>" + Duid + "</DUID>")) return "app_id[" + command[2] + "] install failed[118, -12], reason: Check certificate error : the author certificate is not for this device\n";
                    Installed.Add(command[2]);
                    Console.WriteLine("instalou " + command[2]);
                    return "app_id[" + command[2] + "] installing[50]\napp_id[" + command[2] + "] install completed\n";
                case "was_execute":
                    if (!Installed.Contains(command[2])) return "was_execute failed: " + command[2] + " is not installed\n";
                    Console.WriteLine("abriu " + command[2]);
                    return "successfully launched " + command[2] + "\n";
            }
            return command[1] + ": command not found\n";
        }

        // O serviço sync: SEND <caminho>,<modo>, DATA em pedaços, DONE grava o arquivo, QUIT fecha.
        static void Receive(BinaryReader r, BinaryWriter w, uint local, uint remote)
        {
            string path = null;
            MemoryStream file = new MemoryStream();
            while (true)
            {
                byte[] m = Read(r).data;
                Send(w, OKAY, local, remote, "");
                string id = Encoding.ASCII.GetString(m, 0, 4);
                if (id == "SEND") path = Encoding.UTF8.GetString(m, 8, m.Length - 8).Split(',')[0];
                else if (id == "DATA") file.Write(m, 8, m.Length - 8);
                else if (id == "DONE")
                {
                    // The file lands in this stub's temporary folder under its bare name, ignoring
                    // the folder and the mode given in SEND, whereas a real sync service writes to
                    // the path it was given.
                    File.WriteAllBytes(Path.Combine(Folder, Path.GetFileName(path)), file.ToArray());
                    Send(w, WRTE, local, remote, "OKAY\0\0\0\0");
                    Read(r);
                }
                else if (id == "QUIT") return;
            }
        }

        static void Send(BinaryWriter w, uint cmd, uint arg0, uint arg1, string data)
        {
            byte[] d = Encoding.UTF8.GetBytes(data);
            foreach (uint v in new[] { cmd, arg0, arg1, (uint)d.Length, (uint)d.Sum(b => b), ~cmd }) w.Write(v);
            w.Write(d);
            w.Flush();
        }

        // Lê uma mensagem e confere o tamanho, a soma e o complemento do comando.
        static (uint cmd, uint arg0, byte[] data) Read(BinaryReader r)
        {
            uint cmd = r.ReadUInt32(), arg0 = r.ReadUInt32(), arg1 = r.ReadUInt32(), length = r.ReadUInt32(), sum = r.ReadUInt32(), magic = r.ReadUInt32();
            byte[] data = r.ReadBytes((int)length);
            if (data.Length != length || data.Sum(b => b) != sum || magic != ~cmd) throw new EndOfStreamException("mensagem sdb inválida");
            return (cmd, arg0, data);
        }
    }
}
