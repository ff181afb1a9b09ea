/*
 * Runs whole signing jobs through softoken_signing.exe against the stub services. Each data entry
 * is either a type, a backtick and base64 JSON, or bare base64 JSON for the cloud register job.
 * The stub serves the documents and takes the dossier, and reply data[0] is a JSON receipt.
 * Dossier jobs also leave the signed dossier under bin. VerifySavedDossier picks up the newest
 * such file and checks both its XML signature and the PDF inside it. Cloud jobs are checked
 * against the stub's cloud certificate instead of the local token.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Core.SignServer.Tests;
using Newtonsoft.Json.Linq;
using Xunit;
using static SoftokenSigning.Tests.ProgramFixture;

namespace SoftokenSigning.Tests
{
    /// <summary>The dossier, registration and cloud-signing jobs against the service stand-ins.</summary>
    [Collection("programs")]
    public class ServiceJobsTests
    {
        private readonly ProgramFixture programs;
        /// <summary>
        /// Matches the credential id and cloud token given to the stub on its command line.
        /// </summary>
        private static readonly object Cloud = new { credentialID = "cred1", token = "cloudtok" };

        public ServiceJobsTests(ProgramFixture programs)
        {
            this.programs = programs;
        }

        /// <summary>
        /// An XML item fetched by path from the stub, with the signature placed as CKy under
        /// NoiDung.
        /// </summary>
        private object XmlItem(string path) => new { BaseUrl = "http://127.0.0.1:8734/", Resource = "documents", Token = "doctok", DuongDan = path, NodeSign = "CKy", MaToKhai = "NoiDung", TenToKhai = "Tờ khai", LoaiFile = "xml" };

        private static JObject Receipt(JObject reply)
        {
            Assert.Equal("SUCCESS", (string)reply["result"]);
            // The receipt is a JSON string inside the first element of data.
            return JObject.Parse((string)reply["data"][0]);
        }

        /// <summary>The newest saved dossier has a name Windows accepts and verifies, and so does the PDF inside it, signed on its last page.</summary>
        private static void VerifySavedDossier(string pattern, X509Certificate2 cert)
        {
            // Searches bin recursively and takes the file written last, so files left by earlier
            // runs do not get picked.
            FileInfo saved = new DirectoryInfo(Bin).GetFiles(pattern, SearchOption.AllDirectories).OrderBy(f => f.LastWriteTimeUtc).Last();
            // The saved name must not contain ':', since Windows does not accept it in file names.
            Assert.DoesNotContain(":", saved.Name);
            string dossier = File.ReadAllText(saved.FullName);
            Assert.True(SoftokenSigningTests.VerifyXml(dossier, cert));
            // '.' does not match newlines here, so the pdf entry's LoaiFile tag and its
            // NoiDungFile must sit on one line. The first such entry is taken.
            string pdf = Regex.Match(dossier, @"<LoaiFile>pdf</LoaiFile>.*?<NoiDungFile>(.*?)</NoiDungFile>").Groups[1].Value;
            // 4 is the last page of MakePdf's document.
            Assert.Equal(4, TestFiles.VerifySignedPdf(cert, Convert.FromBase64String(pdf)));
        }

        [Fact]
        public void XmlPdfDocx_DossierIsSignedAndSent()
        {
            JObject receipt = Receipt(programs.Sign(new
            {
                action = "sign", nonce = "j1", typeToken = "TOKEN_PUBLIC_XML_PDF", certBase64 = programs.CertBase64,
                data = new[] { "xml`" + Base64Json(XmlItem("tk.xml")), "pdf`" + Base64Json(programs.Document("a.pdf", "pdf")), "docx`" + Base64Json(programs.Document("a.docx", "docx")), "info_xml`" + Base64Json(Organisation) },
            }));
            // Three documents: xml, pdf and docx. The info_xml entry is not counted as a file.
            Assert.Equal(3, (int)receipt["SoFile"]);
            Assert.True((bool)receipt["ChuKyHopLe"]);
            // The message code must match this job type.
            Assert.Equal("GUI_TOKHAI_BH", (string)receipt["MaThongDiep"]);
            VerifySavedDossier("KYTKHSCNA_*.xml", programs.Cert);
        }

        [Fact]
        public void FirstRegistration_DossierIsSignedAndSent()
        {
            // The XML is sent inline as gzip base64 in DataFile rather than fetched by path.
            object inlineXml = new { DataFile = SoftokenSigningTests.Gzip("<ToKhai><NoiDung><A>1</A></NoiDung></ToKhai>"), NodeSign = "CKy", MaToKhai = "NoiDung", TenToKhai = "Tờ khai", LoaiFile = "xml" };
            object registration = new { node_ky = "CKy_HoSo", node_start = "NoiDungHoSo", noidung = "Đăng ký lần đầu" };
            JObject receipt = Receipt(programs.Sign(new
            {
                action = "sign", nonce = "j2", typeToken = "TOKEN_PUBLIC_FIRST_REGISTRATION", certBase64 = programs.CertBase64,
                data = new[] { "xml`" + Base64Json(inlineXml), "pdf`" + Base64Json(programs.Document("a.pdf", "pdf")), "info_dkld`" + Base64Json(registration) },
            }));
            // Two documents: the inline xml and the pdf.
            Assert.Equal(2, (int)receipt["SoFile"]);
            Assert.True((bool)receipt["ChuKyHopLe"]);
            Assert.Equal("GUI_DKLD", (string)receipt["MaThongDiep"]);
        }

        [Fact]
        public void CloudRegister_EachXmlIsSignedByTheCloudCertificate()
        {
            // IsCloudCa with CloudCa credentials selects the stub's cloud key for this item.
            object item = new { DataFile = SoftokenSigningTests.Gzip("<ToKhai><NoiDung><A>1</A></NoiDung></ToKhai>"), NodeSign = "CKy", LoaiFile = "xml", IsCloudCa = true, CloudCa = Cloud };
            // No certBase64, and data entries have no type prefix; the same item is sent twice.
            JObject reply = programs.Sign(new { action = "sign", nonce = "j3", typeToken = "CLOUD_CA_SIGN_REGISTER", data = new[] { Base64Json(item), Base64Json(item) } });
            Assert.Equal("SUCCESS", (string)reply["result"]);
            // Each reply entry is a gzip base64 XML and must be unpacked before checking.
            string[] signed = reply["data"].ToObject<string[]>().Select(SoftokenSigningTests.Gunzip).ToArray();
            Assert.Equal(2, signed.Length);
            // Checked against CloudCert, not the local token's certificate.
            Assert.All(signed, xml => Assert.True(SoftokenSigningTests.VerifyXml(xml, programs.CloudCert)));
        }

        [Fact]
        public void CloudRecord_BatchIsSignedAndDossierSent()
        {
            JObject receipt = Receipt(programs.Sign(new
            {
                action = "sign", nonce = "j4", typeToken = "CLOUD_CA_RECORD",
                data = new[]
                {
                    "json_xml`" + Base64Json(new { CloudCa = Cloud }), "xml`" + Base64Json(XmlItem("tk.xml")),
                    "pdf`" + Base64Json(programs.Document("a.pdf", "pdf")), "pdf`" + Base64Json(programs.Document("a.docx", "docx")), "info_xml`" + Base64Json(Organisation),
                },
            }));
            Assert.Equal(3, (int)receipt["SoFile"]);
            Assert.True((bool)receipt["ChuKyHopLe"]);
            // Cloud record dossiers are saved under names ending in _HoSo.xml.
            VerifySavedDossier("*_HoSo.xml", programs.CloudCert);
        }

        [Fact]
        public void RefusedPath_RepliesError()
        {
            JObject reply = programs.Sign(new
            {
                action = "sign", nonce = "j5", typeToken = "TOKEN_PUBLIC_XML_PDF", certBase64 = programs.CertBase64,
                data = new[] { "xml`" + Base64Json(XmlItem("../secret.xml")), "info_xml`" + Base64Json(Organisation) },
            });
            Assert.Equal("ERROR", (string)reply["result"]);
        }
    }
}
