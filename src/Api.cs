/*
 * Sends the client's three requests to the API as JSON over HTTP and turns the answers into
 * objects or raw bytes. Enter posts the reseller's code without a token and Info resends a token;
 * both parse the answer with ToSession. Sign posts the app id and the TV's DUID and returns the
 * body untouched, along with the boundary taken from its Content-Type. All three go through Call,
 * which adds the bearer token and turns every status of 300 or more into an exception carrying the
 * server's "erro" text. A 401 gets its own exception type, so a caller can tell a refused token
 * from other errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace DorvoTix
{
    /// <summary>
    /// Client of the DorvoTix API: JSON over HTTP. A 401 throws UnauthorizedException; any other
    /// error throws IOException with the server's "erro" text, which the form shows as it is.
    /// </summary>
    class Api
    {
        readonly string baseUrl;

        public Api(string baseUrl)
        {
            this.baseUrl = baseUrl.TrimEnd('/');
        }

        // A sessão aberta com o código do revendedor.
        public class Session
        {
            public string Token;
            public string Revendedor;
            /// <summary>
            /// False when the reseller's Samsung account expired: no app can be signed.
            /// </summary>
            public bool ContaOk;
            public List<AppInfo> Apps;
        }

        public class AppInfo
        {
            public string Id;
            public string Title;
        }

        public class UnauthorizedException : Exception
        {
            public UnauthorizedException(string message) : base(message) { }
        }

        public Session Enter(string code) => ToSession(Call("POST", "/cliente/entrar", null, new Dictionary<string, string> { { "codigo", code } }, out _));

        public Session Info(string token) => ToSession(Call("GET", "/cliente/sessao", token, null, out _));

        /// <summary>
        /// The package signed for duid, as the server's multipart/mixed answer and its boundary.
        /// </summary>
        public (string boundary, byte[] data) Sign(string token, string app, string duid)
        {
            byte[] data = Call("POST", "/cliente/assinar", token, new Dictionary<string, string> { { "app", app }, { "duid", duid } }, out string type);
            // For a Content-Type of multipart/mixed; boundary="ab12" this yields ab12, the text
            // after boundary= with its quotes trimmed; the answer must name a boundary, or the [1]
            // index throws.
            return (type.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"'), data);
        }

        byte[] Call(string method, string path, string token, object body, out string type)
        {
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            q.Method = method;
            q.Proxy = null;
            if (token != null) q.Headers["Authorization"] = "Bearer " + token;
            HttpWebResponse r;
            try
            {
                if (body != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    q.ContentType = "application/json";
                    using (Stream s = q.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                r = (HttpWebResponse)q.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                r = (HttpWebResponse)ex.Response;
            }
            catch (WebException ex)
            {
                // Only failures with no HTTP answer at all land here, such as a refused connection
                // or an unknown host.
                throw new IOException("Sem conexão com o servidor do DorvoTix (" + baseUrl + ").", ex);
            }
            using (r)
            using (MemoryStream m = new MemoryStream())
            {
                r.GetResponseStream().CopyTo(m);
                type = r.ContentType;
                if ((int)r.StatusCode < 300) return m.ToArray();
                string erro;
                // A body that is not JSON, or JSON without "erro", fails the parse or the lookup,
                // and the message falls back to the bare status, e.g. "O servidor respondeu 502.".
                try { erro = (string)Json(m.ToArray())["erro"]; }
                catch { erro = "O servidor respondeu " + (int)r.StatusCode + "."; }
                if (r.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedException(erro);
                throw new IOException(erro);
            }
        }

        static Dictionary<string, object> Json(byte[] b) => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(b));

        /// <summary>
        /// Every field is required: a missing key throws KeyNotFoundException and a value of
        /// another JSON type throws InvalidCastException; "apps" must be an array of objects, each
        /// with "id" and "titulo".
        /// </summary>
        static Session ToSession(byte[] b)
        {
            Dictionary<string, object> j = Json(b);
            return new Session {
                Token = (string)j["token"],
                Revendedor = (string)j["revendedor"],
                ContaOk = (bool)j["contaOk"],
                Apps = ((IEnumerable)j["apps"]).Cast<Dictionary<string, object>>().Select(a => new AppInfo { Id = (string)a["id"], Title = (string)a["titulo"] }).ToList()
            };
        }
    }
}
