/*
 * Tests IvanSign's XML signing directly, without a process. It covers enveloped signing into a
 * named element, re-signing an already signed document, and the case where the named element is
 * missing. It also covers the two-step flow, in which a digest is produced, signed outside with
 * the RSA key, and then inserted back. Results are checked with SoftokenSigningTests.VerifyXml.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Core.SignServer.Common;
using Core.SignServer.Tests;
using softoken_signing.IVAN;
using Xunit;

namespace SoftokenSigning.Tests
{
    public class IvanSignTests
    {
        private static readonly X509Certificate2 Cert = TestCertificates.Create();

        /// <summary>
        /// PreserveWhitespace is set after LoadXml, so it does not affect this parse; it only
        /// affects later use of the document. The test inputs have no whitespace between elements.
        /// </summary>
        private static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            doc.PreserveWhitespace = true;
            return doc;
        }

        [Fact]
        public void EnvelopedSignature_GoesIntoNodeSign()
        {
            string created = "";
            // The signature goes in a new CKy element placed after the existing content of
            // NoiDung.
            IvanSign.Sign_Enveloped_BH(Load("<HoSo><NoiDung><A>1</A></NoiDung></HoSo>"), ref created, Cert, "CKy", CONSTANT.XML_SIGN_MODE_APPENDED, CONSTANT.NODE_REPLACE, "NoiDung");
            Assert.True(SoftokenSigningTests.VerifyXml(created, Cert));
            Assert.Contains("<NoiDung><A>1</A><CKy><Signature", created);

            string replaced = "";
            // Signs the already signed output again. The assertion below expects exactly one
            // Signature element afterwards.
            IvanSign.Sign_Enveloped_BH(Load(created), ref replaced, Cert, "CKy", CONSTANT.XML_SIGN_MODE_APPENDED, CONSTANT.NODE_REPLACE, "NoiDung");
            Assert.True(SoftokenSigningTests.VerifyXml(replaced, Cert));
            Assert.Single(Load(replaced).GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#"));

            string underRoot = "";
            // With no NoiDung element in the document, CKy ends up as the last child of the root.
            IvanSign.Sign_Enveloped_BH(Load("<HoSo><A>1</A></HoSo>"), ref underRoot, Cert, "CKy", CONSTANT.XML_SIGN_MODE_APPENDED, CONSTANT.NODE_REPLACE, "NoiDung");
            Assert.StartsWith("<HoSo><A>1</A><CKy><Signature", underRoot);
        }

        [Fact]
        public void OutsideSignature_IsInsertedAndVerifies()
        {
            string prepared = "";
            // The signing time is given as a 14-digit yyyyMMddHHmmss string. prepared receives the
            // text that insertSignature needs later.
            byte[] digest = IvanSign.CreateDigest(Load("<HoSo><NoiDung><A>1</A></NoiDung></HoSo>"), ref prepared, new X509Certificate[] { Cert }, "SHA256", "20260101000000", null, "CKy");
            // Signs the returned digest as it is, under the SHA256 OID, which stands in for an
            // external token.
            string signature = Convert.ToBase64String(((RSACryptoServiceProvider)Cert.PrivateKey).SignHash(digest, CryptoConfig.MapNameToOID("SHA256")));
            string signed = Encoding.UTF8.GetString(IvanSign.insertSignature(prepared, signature));
            Assert.True(SoftokenSigningTests.VerifyXml(signed, Cert));
            // Changing the A value must break verification, so the signed reference covers that
            // content.
            Assert.False(SoftokenSigningTests.VerifyXml(signed.Replace("<A>1</A>", "<A>2</A>"), Cert));
        }
    }
}
