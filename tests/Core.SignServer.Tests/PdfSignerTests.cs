/*
 * Tests PdfSigner's PDF signing in five ways: signing in one pass from a path or from bytes,
 * signing a file in place at the default spot, the two-step flow, the failure messages, and the
 * certificate date checks. In the two-step flow a hash is handed out, signed with the
 * certificate's own private key and put back by its random id. Each signed result is checked by
 * TestFiles.VerifySignedPdf. That method returns the page object the signature field points at,
 * and in MakePdf's two-page document object 3 is the first page and object 4 the last.
 */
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
        /// <summary>
        /// Created once for the class and shared by every test here except the ones that need other
        /// validity dates or another signature algorithm.
        /// </summary>
        private static readonly X509Certificate2 Cert = TestCertificates.Create();

        [Fact]
        public void SignFile_OnePass_SignsWholeDocument()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, TestFiles.MakePdf());
            // The certificate is passed with its private key, so the document is signed here in
            // one call. Both calls use the field name "sig1", but each one signs a fresh document,
            // so no duplicate name arises.
            byte[] fromPath = PdfSigner.SignFile(path, Cert, new SignatureInfo(), "sig1", DateTime.Now, "").Content;
            byte[] fromBytes = PdfSigner.SignFile(TestFiles.MakePdf(), Cert, new SignatureInfo(), "sig1", DateTime.Now, "Company").Content;
            // Object 3 is the first page, so SignFile places its field there, unlike
            // SignDefaultLocation below.
            Assert.Equal(3, TestFiles.VerifySignedPdf(Cert, fromPath));
            Assert.Equal(3, TestFiles.VerifySignedPdf(Cert, fromBytes));
        }

        [Fact]
        public void SignDefaultLocation_SignsInPlaceOnLastPage()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, TestFiles.MakePdf());
            // Writes the signed document back over the file at path, which is why the test reads
            // the same path again.
            PdfSigner.SignDefaultLocation(path, Cert, "0101234567", "Company");
            // Object 4 is MakePdf's last page.
            Assert.Equal(4, TestFiles.VerifySignedPdf(Cert, File.ReadAllBytes(path)));
        }

        /// <summary>The document is hashed with the algorithm the certificate itself was signed with.</summary>
        [Theory]
        [InlineData("SHA256WithRSA", "SHA256")]
        [InlineData("SHA384WithRSA", "SHA384")]
        public void TwoStep_OutsideSignatureIsInserted(string certificateAlgorithm, string hashAlgorithm)
        {
            // Valid from yesterday for a year, so the date check passes. Only the signature
            // algorithm varies between the cases.
            X509Certificate2 cert = TestCertificates.Create(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1), certificateAlgorithm);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, TestFiles.MakePdf());
            // Only the public certificate goes in, as base64 DER. The hash object carries the
            // digest, the algorithm name and the RandomID that ties the later insertion to this
            // call.
            var hashObj = PdfSigner.SignToolDefaultLocation(path, Convert.ToBase64String(cert.RawData), "0101234567", "Company");
            Assert.Equal(hashAlgorithm, hashObj.HashAlgorithm);
            // SignHash signs the ready-made digest with PKCS#1 v1.5, using the OID that
            // CryptoConfig maps from the algorithm name. The cast expects the key that a loaded
            // PFX gives on this runtime.
            byte[] signature = ((System.Security.Cryptography.RSACryptoServiceProvider)cert.PrivateKey)
                .SignHash(Convert.FromBase64String(hashObj.HashValue), System.Security.Cryptography.CryptoConfig.MapNameToOID(hashAlgorithm));
            // Only the RandomID and the raw signature are needed; everything else is looked up
            // from what SignToolDefaultLocation saved.
            byte[] signedPdf = PdfSigner.InsertSignature(hashObj.RandomID, signature).Content;
            Assert.Equal(4, TestFiles.VerifySignedPdf(cert, signedPdf));
            // The .ph and .json files named after the RandomID in the temp folder must be gone
            // once the signature is inserted, so the saved state can be used only once.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), hashObj.RandomID + ".ph")));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), hashObj.RandomID + ".json")));
        }

        [Fact]
        public void ErrorPaths()
        {
            string base64Cert = Convert.ToBase64String(Cert.RawData);
            // The last argument "../x" holds a parent-folder step and is refused with this exact
            // message.
            Assert.Equal("The key is not valid!", Assert.Throws<Exception>(() =>
                PdfSigner.CreateHash(TestFiles.MakePdf(), base64Cert, new SignatureInfo(), "sig1", DateTime.Now, "", null, "../x")).Message);

            byte[] signedOnce = PdfSigner.SignFile(TestFiles.MakePdf(), Cert, new SignatureInfo(), "sig1", DateTime.Now, "").Content;
            // Signing a second field with the same name "sig1" on an already signed document must
            // throw this specific exception type.
            Assert.Throws<DuplicateSignatureException>(() => PdfSigner.SignFile(signedOnce, Cert, new SignatureInfo(), "sig1", DateTime.Now, ""));

            // A random GUID name in the temp folder gives a path that does not exist.
            Assert.Equal("The source file is not exist or bad access!", Assert.Throws<Exception>(() =>
                PdfSigner.CreateHash(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf"), base64Cert, new SignatureInfo(), "sig1", DateTime.Now, "")).Message);

            // StartsWith, because the message may carry more text after this prefix. A fresh GUID
            // has no saved state behind it.
            Assert.StartsWith("The saved info is not valid!", Assert.Throws<Exception>(() =>
                PdfSigner.InsertSignature(Guid.NewGuid().ToString(), new byte[256])).Message);

            // Validity ended a year ago, so any signing date of now is past it.
            var expired = new CertificateChecker(TestCertificates.Create(DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddYears(-1)));
            Assert.Equal("Certificate is expired.", Assert.Throws<Exception>(() => expired.CheckDate(DateTime.Now)).Message);
            // Validity starts a year from now, so the signing date of now falls before it.
            var notYetValid = new CertificateChecker(TestCertificates.Create(DateTime.UtcNow.AddYears(1), DateTime.UtcNow.AddYears(2)));
            Assert.Equal("Certificate was issued after the document signing date.", Assert.Throws<Exception>(() => notYetValid.CheckDate(DateTime.Now)).Message);
        }
    }
}
