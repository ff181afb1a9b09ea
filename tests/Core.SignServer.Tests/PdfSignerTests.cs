using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Core.SignServer.Exceptions;
using Core.SignServer.LibPdf;
using Core.SignServer.Util;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Xunit;

namespace Core.SignServer.Tests
{
    public class PdfSignerTests
    {
        private static readonly X509Certificate2 Cert = TestCertificates.Create();

        /// <summary>A two-page PDF; the pages are objects 3 and 4.</summary>
        public static byte[] MakePdf()
        {
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = objects.Select((body, i) => { int at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{body}\nendobj\n"); return at; }).ToList();
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>Checks the CMS signature over the ByteRange bytes with BouncyCastle; returns the signed page's object number.</summary>
        public static int VerifySignedPdf(byte[] pdf)
        {
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            Match range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
            Assert.True(range.Success);
            long[] r = Enumerable.Range(1, 4).Select(i => long.Parse(range.Groups[i].Value)).ToArray();
            Assert.Equal(0, r[0]);
            Assert.Equal(pdf.Length, r[2] + r[3]);
            byte[] covered = pdf.Take((int)r[1]).Concat(pdf.Skip((int)r[2]).Take((int)r[3])).ToArray();
            string hex = text.Substring((int)r[1] + 1, (int)(r[2] - r[1] - 2)).TrimEnd('0');
            if (hex.Length % 2 == 1) hex += "0";
            byte[] contents = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            var cms = new CmsSignedData(new CmsProcessableByteArray(covered), contents);
            SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(signer.Verify(new X509CertificateParser().ReadCertificate(Cert.RawData)));
            return int.Parse(Regex.Match(text, @"/FT\s*/Sig.*?/P\s+(\d+) 0 R", RegexOptions.Singleline).Groups[1].Value);
        }

        [Fact]
        public void SignFile_OnePass_SignsWholeDocument()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, MakePdf());
            byte[] fromPath = PdfSigner.SignFile(path, Cert, new SignatureInfo(), "sig1", DateTime.Now, "").Content;
            byte[] fromBytes = PdfSigner.SignFile(MakePdf(), Cert, new SignatureInfo(), "sig1", DateTime.Now, "Company").Content;
            Assert.Equal(3, VerifySignedPdf(fromPath));
            Assert.Equal(3, VerifySignedPdf(fromBytes));
        }

        [Fact]
        public void SignDefaultLocation_SignsInPlaceOnLastPage()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, MakePdf());
            PdfSigner.SignDefaultLocation(path, Cert, "0101234567", "Company");
            Assert.Equal(4, VerifySignedPdf(File.ReadAllBytes(path)));
        }

        [Fact]
        public void TwoStep_OutsideSignatureIsInserted()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, MakePdf());
            var hashObj = PdfSigner.SignToolDefaultLocation(path, Convert.ToBase64String(Cert.RawData), "0101234567", "Company");
            string hashAlgorithm = hashObj.HashAlgorithm;
            byte[] signature = ((System.Security.Cryptography.RSACryptoServiceProvider)Cert.PrivateKey)
                .SignHash(Convert.FromBase64String(hashObj.HashValue), System.Security.Cryptography.CryptoConfig.MapNameToOID(hashAlgorithm));
            byte[] signedPdf = PdfSigner.InsertSignature(hashObj.RandomID, signature).Content;
            Assert.Equal(4, VerifySignedPdf(signedPdf));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), hashObj.RandomID + ".ph")));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), hashObj.RandomID + ".json")));
        }

        [Fact]
        public void ErrorPaths()
        {
            string base64Cert = Convert.ToBase64String(Cert.RawData);
            Assert.Equal("The key is not valid!", Assert.Throws<Exception>(() =>
                PdfSigner.CreateHash(MakePdf(), base64Cert, new SignatureInfo(), "sig1", DateTime.Now, "", null, "../x")).Message);

            byte[] signedOnce = PdfSigner.SignFile(MakePdf(), Cert, new SignatureInfo(), "sig1", DateTime.Now, "").Content;
            Assert.Throws<DuplicateSignatureException>(() => PdfSigner.SignFile(signedOnce, Cert, new SignatureInfo(), "sig1", DateTime.Now, ""));

            Assert.Equal("The source file is not exist or bad access!", Assert.Throws<Exception>(() =>
                PdfSigner.CreateHash(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf"), base64Cert, new SignatureInfo(), "sig1", DateTime.Now, "")).Message);

            Assert.StartsWith("The saved info is not valid!", Assert.Throws<Exception>(() =>
                PdfSigner.InsertSignature(Guid.NewGuid().ToString(), new byte[256])).Message);

            var expired = new CertificateChecker(TestCertificates.Create(DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddYears(-1)));
            Assert.Equal("Certificate is expired.", Assert.Throws<Exception>(() => expired.CheckDate(DateTime.Now)).Message);
            var notYetValid = new CertificateChecker(TestCertificates.Create(DateTime.UtcNow.AddYears(1), DateTime.UtcNow.AddYears(2)));
            Assert.Equal("Certificate was issued after the document signing date.", Assert.Throws<Exception>(() => notYetValid.CheckDate(DateTime.Now)).Message);
        }
    }
}
