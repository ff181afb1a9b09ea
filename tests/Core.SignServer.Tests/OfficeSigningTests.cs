/*
 * Tests Office package signing end to end: one-pass server signing, and a two-step remote flow in
 * which HashFile hands out a base64 hash, the test signs it with the certificate's RSA key, and
 * SignFile writes the signature back. VerifyDocx reopens the zip, finds the signature part through
 * the origin.sigs relationship, and recomputes every Manifest digest from the package's own bytes.
 * Relationship parts are filtered and canonicalized before hashing, as the Office transform
 * requires, and then the SignatureValue is checked with the embedded certificate. The error test
 * depends on SignFile needing state that HashFile cached for the same session.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Core.SignServer.Common;
using Core.SignServer.LibOffice;
using Xunit;

namespace Core.SignServer.Tests
{
    public class OfficeSigningTests
    {
        /// <summary>
        /// One certificate is shared by every test; it signs in both flows, and VerifyDocx compares
        /// its thumbprint with the one embedded in the signature.
        /// </summary>
        private static readonly X509Certificate2 Cert = TestCertificates.Create();
        private const string Template = "SelviTo.sig";

        /// <summary>
        /// Checks every Manifest digest, made with the algorithm the Office object declares (SHA-256 when it
        /// declares none), against the zip's own bytes, and the SignatureValue with the embedded certificate.
        /// </summary>
        private static void VerifyDocx(string path, string manifestHashAlgorithm = "")
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                // Part URIs in the manifest start with '/' while zip entry names do not, hence the
                // trim; a missing entry gives a null from GetEntry and fails the test with an
                // exception.
                Func<string, byte[]> entry = name => { var ms = new MemoryStream(); zip.GetEntry(name.TrimStart('/')).Open().CopyTo(ms); return ms.ToArray(); };
                // Single throws unless exactly one origin.sigs entry exists, and the next
                // assertion pins it to the _xmlsignatures folder.
                string origin = zip.Entries.Single(e => e.FullName.EndsWith("origin.sigs")).FullName;
                var originRels = new XmlDocument();
                originRels.Load(new MemoryStream(entry("_xmlsignatures/_rels/origin.sigs.rels")));
                var doc = new XmlDocument { PreserveWhitespace = true };
                // Only the file name of the first Relationship's Target is used, so when a package
                // holds several signatures only the first one is checked.
                doc.Load(new MemoryStream(entry("_xmlsignatures/" + originRels.DocumentElement["Relationship"].GetAttribute("Target").Split('/').Last())));
                Assert.Contains("origin.sigs", Encoding.UTF8.GetString(entry("_rels/.rels")));
                Assert.Equal("_xmlsignatures/origin.sigs", origin);

                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
                // The element must be present; in the default case its text must be empty rather
                // than missing.
                Assert.Equal(manifestHashAlgorithm, doc.GetElementsByTagName("ManifestHashAlgorithm", "http://schemas.microsoft.com/office/2006/digsig")[0].InnerText);
                // An empty value stands for SHA-256, and the sha-1 case passes the SHA-1 digest
                // URI through unchanged.
                string digestMethod = manifestHashAlgorithm == "" ? Utils.ManifestHashAlgorithmSha256 : manifestHashAlgorithm;
                XmlNodeList references = doc.SelectNodes("//ds:Manifest/ds:Reference", ns);
                Assert.Equal(2, references.Count);
                foreach (XmlElement reference in references)
                {
                    // The query part after '?' (the content type) is dropped to get the part name.
                    byte[] data = entry(reference.GetAttribute("URI").Split('?')[0]);
                    string[] ids = reference.SelectNodes(".//*[local-name()='RelationshipReference']/@SourceId").Cast<XmlNode>().Select(n => n.Value).ToArray();
                    // A relationship part is hashed over only the relationships it names, sorted
                    // by Id with ordinal order, TargetMode defaulting to Internal, then C14N; for
                    // SourceIds rId3 and rId1 out of rId1 to rId3, rId1 and rId3 are kept, in that
                    // order.
                    if (ids.Length > 0)
                    {
                        var rels = new XmlDocument();
                        rels.Load(new MemoryStream(data));
                        var kept = rels.DocumentElement.ChildNodes.OfType<XmlElement>().Where(r => ids.Contains(r.GetAttribute("Id"))).OrderBy(r => r.GetAttribute("Id"), StringComparer.Ordinal).ToList();
                        rels.DocumentElement.RemoveAll();
                        kept.ForEach(r => { if (!r.HasAttribute("TargetMode")) r.SetAttribute("TargetMode", "Internal"); rels.DocumentElement.AppendChild(r); });
                        var c14n = new XmlDsigC14NTransform();
                        c14n.LoadInput(rels);
                        data = ((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray();
                    }
                    Assert.Equal(digestMethod, reference["DigestMethod", SignedXml.XmlDsigNamespaceUrl].GetAttribute("Algorithm"));
                    // Any method other than the SHA-1 URI is hashed with SHA-256.
                    HashAlgorithm digest = digestMethod == Utils.ManifestHashAlgorithmSha1 ? (HashAlgorithm)SHA1.Create() : SHA256.Create();
                    Assert.Equal(reference["DigestValue", SignedXml.XmlDsigNamespaceUrl].InnerText, Convert.ToBase64String(digest.ComputeHash(data)));
                }

                var signedXml = new SignedXml(doc);
                signedXml.LoadXml(doc.DocumentElement);
                var embedded = new X509Certificate2(Convert.FromBase64String(doc.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl)[0].InnerText));
                Assert.Equal(Cert.Thumbprint, embedded.Thumbprint);
                // CheckSignature with verifySignatureOnly true checks the SignatureValue and the
                // references, but not the certificate chain.
                Assert.True(signedXml.CheckSignature(embedded, true));
            }
        }

        [Theory]
        [InlineData("", "")]
        [InlineData("sha-1", "http://www.w3.org/2000/09/xmldsig#sha1")]
        public void OnePass_SignsPackage(string digestAlg, string manifestHashAlgorithm)
        {
            string path = TestFiles.MakeDocx();
            Assert.True(OfficeServerSigning.SignFile(path, Cert, null, digestAlg, Template));
            VerifyDocx(path, manifestHashAlgorithm);
        }

        [Fact]
        public void TwoStep_OutsideSignatureIsWritten()
        {
            string path = TestFiles.MakeDocx();
            string certBase64 = Convert.ToBase64String(Cert.RawData);
            // Each call is one full session: hash, sign outside with SHA-256 PKCS#1, then write
            // back.
            Func<bool> signOnce = () =>
            {
                HashObject hashObject = OfficeRemoteSigning.HashFile(certBase64, path, null, Template, "SHA256");
                byte[] signature = ((RSACryptoServiceProvider)Cert.PrivateKey).SignHash(Convert.FromBase64String(hashObject.HashValue), CryptoConfig.MapNameToOID("SHA256"));
                return OfficeRemoteSigning.SignFile(hashObject, certBase64, Convert.ToBase64String(signature), "SHA256");
            };
            Assert.True(signOnce());
            VerifyDocx(path);
            // A second session on the same file, while the first one's entry is still cached, signs with its own state.
            Assert.True(signOnce());
            using (ZipArchive zip = ZipFile.OpenRead(path))
                Assert.Equal(2, zip.Entries.Count(e => e.FullName.StartsWith("_xmlsignatures/sig")));
        }

        [Fact]
        public void ErrorPaths()
        {
            string certBase64 = Convert.ToBase64String(Cert.RawData);
            string path = TestFiles.MakeDocx();
            HashObject hashObject = OfficeRemoteSigning.HashFile(certBase64, path, null, Template, "SHA256");
            // A zero-filled signature must fail verification, giving this exact message, trailing
            // space included.
            Assert.Equal("Can't verify sig&hash ", Assert.Throws<Exception>(() =>
                OfficeRemoteSigning.SignFile(hashObject, certBase64, Convert.ToBase64String(new byte[256]), "SHA256")).Message);

            byte[] hash = SHA256.Create().ComputeHash(new byte[1]);
            string signature = Convert.ToBase64String(((RSACryptoServiceProvider)Cert.PrivateKey).SignHash(hash, CryptoConfig.MapNameToOID("SHA256")));
            // The hash is signed correctly, but this HashObject never went through HashFile on a
            // fresh file, so nothing is cached for it and the cache lookup is the expected
            // failure.
            var uncached = new HashObject(Convert.ToBase64String(hash), TestFiles.MakeDocx());
            Assert.StartsWith("Can't load the cached file!", Assert.Throws<Exception>(() =>
                OfficeRemoteSigning.SignFile(uncached, certBase64, signature, "SHA256")).Message);
        }
    }
}
