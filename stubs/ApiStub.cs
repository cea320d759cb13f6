// Stand-in for the DorvoTix API server, which is not here. HTTP on 127.0.0.1:<port>; the resellers
// come from a JSON data file that is read again at each request; tokens are random and kept in
// memory, so a restart expires them. "Signing" zips the app's folder with a signature1.xml that
// names the TV's DUID: Samsung's signing service is not rebuilt. An expired account is never signed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace DorvoTix.Stubs
{
    static class ApiStub
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();

        public static void Run(int port, string dataFile)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("API (stand-in) pronta em http://127.0.0.1:" + port);
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                int status = 200;
                string type = "application/json";
                byte[] body;
                try { body = Handle(c.Request, dataFile, ref type); }
                catch (Refused e) { status = e.Status; body = Encoding.UTF8.GetBytes(Json.Serialize(new { erro = e.Message })); }
                Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + status);
                c.Response.StatusCode = status;
                c.Response.ContentType = type;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        class Refused : Exception
        {
            public readonly int Status;
            public Refused(int status, string erro) : base(erro) { Status = status; }
        }

        static byte[] Handle(HttpListenerRequest q, string dataFile, ref string type)
        {
            Dictionary<string, object> resellers = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile));
            Dictionary<string, object> ask = q.HasEntityBody ? Json.Deserialize<Dictionary<string, object>>(new StreamReader(q.InputStream).ReadToEnd()) : null;
            string code = null, token = null;
            if (q.Url.AbsolutePath == "/cliente/entrar" && q.HttpMethod == "POST")
            {
                code = "" + ask["codigo"];
                if (!resellers.ContainsKey(code)) throw new Refused(404, "Código não encontrado. Confira o código com o seu revendedor.");
                token = Guid.NewGuid().ToString("N");
                Tokens[token] = code;
                Console.WriteLine("entrou com o código " + code);
            }
            else
            {
                token = (q.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                Tokens.TryGetValue(token, out code);
                if (code == null || !resellers.ContainsKey(code)) throw new Refused(401, "Sessão expirada. Digite o código de novo.");
            }
            Dictionary<string, object> reseller = (Dictionary<string, object>)resellers[code];
            IEnumerable<Dictionary<string, object>> apps = ((IEnumerable)reseller["apps"]).Cast<Dictionary<string, object>>();
            if (q.Url.AbsolutePath != "/cliente/assinar")
            {
                return Encoding.UTF8.GetBytes(Json.Serialize(new {
                    token, revendedor = reseller["revendedor"], contaOk = reseller["contaOk"],
                    apps = apps.Select(a => new { id = a["id"], titulo = a["titulo"] })
                }));
            }
            if (!(bool)reseller["contaOk"]) throw new Refused(403, "A conta Samsung do revendedor expirou. Peça para ele entrar de novo na conta Samsung.");
            Dictionary<string, object> app = apps.FirstOrDefault(a => "" + a["id"] == "" + ask["app"]);
            if (app == null) throw new Refused(404, "App não encontrado.");
            string duid = "" + ask["duid"], folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "" + app["pasta"]);
            MemoryStream zip = new MemoryStream();
            using (ZipArchive z = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (string f in Directory.GetFiles(folder)) z.CreateEntryFromFile(f, Path.GetFileName(f));
                // The entry holds only the DUID in plain XML, with no certificate or signed
                // digest, whereas a real Tizen distributor signature is an XML digital signature
                // over the package files. TvStub accepts this entry because it checks only for
                // this DUID text.
                using (StreamWriter e = new StreamWriter(z.CreateEntry("signature1.xml").Open())) e.Write("<Signature Id=\"DistributorSignature\"><DUID>" + duid + "</DUID></Signature>");
            }
            Console.WriteLine("assinou " + app["tizen"] + " para " + duid);
            string boundary = Guid.NewGuid().ToString("N");
            type = "multipart/mixed; boundary=" + boundary;
            byte[] head = Encoding.ASCII.GetBytes("--" + boundary + "\r\nContent-Type: application/widget\r\nContent-Disposition: attachment; filename=\"" + app["tizen"] + ".wgt\"\r\n\r\n");
            return head.Concat(zip.ToArray()).Concat(Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n")).ToArray();
        }
    }
}
