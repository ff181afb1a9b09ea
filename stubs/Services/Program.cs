// Stand-ins, on 127.0.0.1 only, for the three outside services softoken_signing.exe talks to:
// - the document service (RestSharpAPI.CallAPIUsingRestSharp): POST http://127.0.0.1:8734/documents
//   with "Authorization: Bearer <doc token>" and {"DuongDan": path}; answers the file's bytes as base64;
// - the cloud signing service (RestSharpAPI.CallApiToCloudCa, Cloud Signature Consortium style) at
//   http://127.0.0.1:8734/csc/v1/: credentials/info, credentials/authorize, signatures/signHash;
// - the social-insurance gateway (ServicesClient.Process): WCF basic HTTP at http://127.0.0.1:8733/Services.
// Usage: mono services-stub.exe --files DIR --doc-token T --pfx token.pfx --pfx-password P --credential ID --cloud-token T2
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServicesStub
{
    [ServiceContract(Namespace = "http://tempuri.org/")]
    public interface IServices
    {
        [OperationContract]
        void Process(string type, string username, string password, string msgType, string msgCode, string msgContent, byte[] data, ref object[] RetValues);
    }

    /// <summary>The gateway: checks the dossier's XML signature and answers a receipt.</summary>
    public class Gateway : IServices
    {
        public void Process(string type, string username, string password, string msgType, string msgCode, string msgContent, byte[] data, ref object[] RetValues)
        {
            var xml = new MemoryStream();
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                gzip.CopyTo(xml);
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(new MemoryStream(xml.ToArray()));
            bool valid = false;
            var signature = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            if (signature != null)
            {
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml(signature);
                var cert = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                valid = cert != null && signedXml.CheckSignature(cert, true);
            }
            RetValues = new object[]
            {
                JsonConvert.SerializeObject(new { MaGiaoDich = Guid.NewGuid().ToString(), MaThongDiep = msgCode, SoFile = doc.GetElementsByTagName("ToKhai").Count, ChuKyHopLe = valid })
            };
        }
    }

    public class Program
    {
        private static Dictionary<string, string> options;
        private static X509Certificate2 cloudCertificate;
        private static readonly byte[] sadKey = Guid.NewGuid().ToByteArray();

        public static void Main(string[] args)
        {
            options = Enumerable.Range(0, args.Length / 2).ToDictionary(i => args[2 * i].TrimStart('-'), i => args[2 * i + 1]);
            cloudCertificate = new X509Certificate2(options["pfx"], options["pfx-password"], X509KeyStorageFlags.Exportable);

            var binding = new BasicHttpBinding { MaxReceivedMessageSize = 64 * 1024 * 1024, MaxBufferSize = 64 * 1024 * 1024 };
            binding.ReaderQuotas.MaxArrayLength = 64 * 1024 * 1024;
            binding.ReaderQuotas.MaxStringContentLength = 64 * 1024 * 1024;
            var host = new ServiceHost(typeof(Gateway));
            host.AddServiceEndpoint(typeof(IServices), binding, "http://127.0.0.1:8733/Services");
            host.Open();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8734/");
            listener.Start();
            Console.WriteLine("ready");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            int status = 200;
            string reply;
            try
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string token = (context.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                if (path == "/documents")
                    reply = Document(token, JObject.Parse(body));
                else if (path.StartsWith("/csc/v1/"))
                    reply = CloudCa(path.Substring("/csc/v1/".Length), token, JObject.Parse(body));
                else
                    throw new HttpException(404, "unknown method");
            }
            catch (HttpException e)
            {
                status = e.Status;
                reply = e.Message;
            }
            catch (Exception e)
            {
                status = 400;
                reply = e.Message;
            }
            Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, status);
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The document service: the file at DuongDan below the served folder, as base64.</summary>
        private static string Document(string token, JObject request)
        {
            if (token != options["doc-token"])
                throw new HttpException(401, "wrong token");
            string root = Path.GetFullPath(options["files"]) + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath(Path.Combine(root, (string)request["DuongDan"] ?? ""));
            if (!file.StartsWith(root) || !File.Exists(file))
                throw new HttpException(404, "no such file");
            return Convert.ToBase64String(File.ReadAllBytes(file));
        }

        /// <summary>The cloud signing service, holding one credential.</summary>
        private static string CloudCa(string method, string token, JObject request)
        {
            if (token != options["cloud-token"])
                throw new HttpException(401, "wrong token");
            if ((string)request["credentialID"] != options["credential"])
                throw new HttpException(404, "unknown credential");
            string[] hashes = request["hash"]?.ToObject<string[]>() ?? new string[0];
            switch (method)
            {
                case "credentials/info":
                    return JsonConvert.SerializeObject(new { cert = new { certificates = new[] { Convert.ToBase64String(cloudCertificate.RawData) } } });
                case "credentials/authorize":
                    // The CSC API's credentials/authorize also takes numSignatures and, for some
                    // credentials, a PIN or OTP; this stub reads neither and grants a SAD for
                    // whatever hashes the request lists.
                    return JsonConvert.SerializeObject(new { SAD = Sad(hashes) });
                case "signatures/signHash":
                    if ((string)request["SAD"] != Sad(hashes))
                        throw new HttpException(403, "SAD does not match the credential and hashes");
                    var key = (RSACryptoServiceProvider)cloudCertificate.PrivateKey;
                    // The CSC API names the signature algorithm in signAlgo; this stub ignores
                    // signAlgo and always makes an RSA PKCS#1 v1.5 signature of each hash with the
                    // certificate's key, taking only the hash algorithm from the hashAlgo OID.
                    string hashAlgorithm = new Oid((string)request["hashAlgo"]).FriendlyName.Replace("sha", "SHA");
                    return JsonConvert.SerializeObject(new { signatures = hashes.Select(h => Convert.ToBase64String(key.SignHash(Convert.FromBase64String(h), CryptoConfig.MapNameToOID(hashAlgorithm)))).ToArray() });
                default:
                    throw new HttpException(404, "unknown method");
            }
        }

        /// <summary>The signature activation data: bound to the credential and the hashes it authorizes.</summary>
        private static string Sad(string[] hashes)
        {
            using (var hmac = new HMACSHA256(sadKey))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(options["credential"] + "|" + string.Join(",", hashes))));
        }
    }

    public class HttpException : Exception
    {
        public HttpException(int status, string message) : base(message) { Status = status; }
        public int Status { get; }
    }
}
