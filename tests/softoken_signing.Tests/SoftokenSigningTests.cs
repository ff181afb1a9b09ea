/*
 * Tests how softoken_signing.exe handles requests directly: a request without an action, reading
 * the version, signing one raw hash, signing a list of hashes, and signing a list of gzip-packed
 * XML documents. The helpers here are used by the other test classes as well. VerifyXml checks an
 * XML signature, and Gzip and Gunzip convert between text and base64 gzip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoftokenSigning.Tests
{
    [Collection("programs")]
    public class SoftokenSigningTests
    {
        private readonly ProgramFixture programs;

        public SoftokenSigningTests(ProgramFixture programs)
        {
            this.programs = programs;
        }

        /// <summary>
        /// Whitespace is preserved because the signature was computed over the exact text. Only the
        /// first xmldsig Signature element is checked. Passing true checks the signature alone,
        /// without building a certificate chain. A document with no Signature throws rather than
        /// returning false.
        /// </summary>
        public static bool VerifyXml(string xml, X509Certificate2 cert)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return signedXml.CheckSignature(cert, true);
        }

        public static string Gunzip(string base64)
        {
            var output = new MemoryStream();
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
                gzip.CopyTo(output);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        public static string Gzip(string text)
        {
            var output = new MemoryStream();
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
                gzip.Write(bytes, 0, bytes.Length);
            // ToArray runs after the GZipStream is disposed, so the gzip trailer is written.
            // ToArray still works on the closed MemoryStream.
            return Convert.ToBase64String(output.ToArray());
        }

        /// <summary>
        /// Verifies a PKCS#1 signature over a SHA-256 digest with the local token's public key.
        /// </summary>
        private bool VerifyHashSignature(byte[] hash, string signature) =>
            ((RSACryptoServiceProvider)programs.Cert.PublicKey.Key).VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature));

        [Fact]
        public void RequestWithoutActionOrNonce_IsRefused()
        {
            // The action field is left out on purpose.
            JObject reply = programs.Sign(new { nonce = "n1", typeToken = "GET_VERSION_SIGN" });
            Assert.Equal("ERROR", (string)reply["result"]);
            // The message text is compared exactly, spelling included.
            Assert.Equal("Wrong input mesage send", (string)reply["message"]);
        }

        [Fact]
        public void Version_IsReadFromVersionFile()
        {
            JObject reply = programs.Sign(new { action = "getVersion", nonce = "n2", typeToken = "GET_VERSION_SIGN" });
            Assert.Equal("SUCCESS", (string)reply["result"]);
            Assert.Equal("n2", (string)reply["nonce"]);
            // The reply version must equal the "vrs" value in bin/version.json.
            Assert.Equal((string)JObject.Parse(File.ReadAllText(Path.Combine(ProgramFixture.Bin, "version.json")))["vrs"], (string)reply["version"]);
        }

        [Fact]
        public void SoftToken_SignsOneHash()
        {
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("hello"));
            // For TOKEN_SOFT the data is one base64 hash, and the reply data is one base64
            // signature.
            JObject reply = programs.Sign(new { action = "sign", nonce = "n3", typeToken = "TOKEN_SOFT", certBase64 = programs.CertBase64, data = Convert.ToBase64String(hash) });
            Assert.Equal("SUCCESS", (string)reply["result"]);
            Assert.True(VerifyHashSignature(hash, (string)reply["data"]));
        }

        [Fact]
        public void HashList_SignsEachHash()
        {
            byte[][] hashes = { SHA256.Create().ComputeHash(new byte[] { 1 }), SHA256.Create().ComputeHash(new byte[] { 2 }) };
            // Here data is an array, and the reply must return one signature per hash in the same
            // order.
            JObject reply = programs.Sign(new { action = "sign", nonce = "n4", typeToken = "TOKEN_PUBLIC_HASH_PDF", certBase64 = programs.CertBase64, data = hashes.Select(Convert.ToBase64String) });
            Assert.Equal("SUCCESS", (string)reply["result"]);
            string[] signatures = reply["data"].ToObject<string[]>();
            Assert.Equal(2, signatures.Length);
            Assert.True(VerifyHashSignature(hashes[0], signatures[0]));
            Assert.True(VerifyHashSignature(hashes[1], signatures[1]));
        }

        [Fact]
        public void PublicToken_SignsEachXml()
        {
            string[] xmls = { "<ToKhai><NoiDung><A>1</A></NoiDung></ToKhai>", "<ToKhai><NoiDung><B>2</B></NoiDung></ToKhai>" };
            // Each entry is the gzip base64 XML followed by backtick-separated NoiDung, the node
            // that is signed, and CKy, the element that takes the signature.
            JObject reply = programs.Sign(new { action = "sign", nonce = "n5", typeToken = "TOKEN_PUBLIC", certBase64 = programs.CertBase64, data = xmls.Select(x => Gzip(x) + "`NoiDung`CKy") });
            Assert.Equal("SUCCESS", (string)reply["result"]);
            // The reply carries the signing date it used.
            Assert.False(string.IsNullOrEmpty((string)reply["signDate"]));
            string[] signed = reply["data"].ToObject<string[]>().Select(Gunzip).ToArray();
            Assert.Equal(2, signed.Length);
            Assert.All(signed, xml => Assert.True(VerifyXml(xml, programs.Cert)));
            // CKy is appended after the existing content of NoiDung.
            Assert.Contains("<A>1</A><CKy><Signature", signed[0]);
        }
    }
}
