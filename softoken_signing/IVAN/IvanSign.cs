using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Core.SignServer.Common;
using Newtonsoft.Json;
using softoken_signing.Utils;

namespace softoken_signing.IVAN
{
    /// <summary>
    /// Enveloped XML signatures of declarations and dossiers, made with the token's key in one pass
    /// or prepared for an outside signer, and the dossiers sent to the social-insurance gateway.
    /// </summary>
    public class IvanSign
    {
        public static readonly string fileLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "softoken_signing.log");

        private const string SignatureId = "sigid";

        /// <summary>Signs doc with the certificate's private key; returns the signing time.</summary>
        public static string Sign_Enveloped_BH(XmlDocument doc, ref string dataSigned, X509Certificate2 cert, string nodeSign, int mode, bool nodeReplace, string nodeStart)
        {
            string signingTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            AddSignature(doc, cert.PrivateKey, keyInfo, signingTime, nodeSign, nodeStart, mode, nodeReplace);
            dataSigned = doc.OuterXml;
            return signingTime;
        }

        /// <summary>
        /// Prepares the signature of doc for an outside signer: xmlSigned is the document with the
        /// signature but no SignatureValue; the return value is the digest of the canonical SignedInfo.
        /// </summary>
        public static byte[] CreateDigest(XmlDocument doc, ref string xmlSigned, X509Certificate[] signerCerts, string hashAlgorithm, string signingTime, string location, string nodeSign)
        {
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signerCerts[0]));
            // SignedXml fills in the digests only while signing, so a throwaway key signs and its
            // SignatureValue is emptied for insertSignature.
            XmlElement signature;
            using (var throwawayKey = new RSACryptoServiceProvider(1024))
                signature = AddSignature(doc, throwawayKey, keyInfo, signingTime, nodeSign, null, CONSTANT.XML_SIGN_MODE_APPENDED, CONSTANT.NODE_REPLACE);
            signature["SignatureValue", SignedXml.XmlDsigNamespaceUrl].InnerText = "";
            xmlSigned = doc.OuterXml;

            var signedInfo = new XmlDocument();
            signedInfo.AppendChild(signedInfo.ImportNode(signature["SignedInfo", SignedXml.XmlDsigNamespaceUrl], true));
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(signedInfo);
            using (HashAlgorithm hash = HashAlgorithm.Create(hashAlgorithm))
                return hash.ComputeHash((Stream)c14n.GetOutput(typeof(Stream)));
        }

        /// <summary>Fills in the SignatureValue of a document prepared by CreateDigest.</summary>
        public static byte[] insertSignature(string xmlSigned, string signatureBase64)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xmlSigned);
            doc.GetElementsByTagName("SignatureValue", SignedXml.XmlDsigNamespaceUrl)[0].InnerText = signatureBase64;
            return Encoding.UTF8.GetBytes(doc.OuterXml);
        }

        public static X509Certificate2 GetX509Cert(string base64)
        {
            return new X509Certificate2(Convert.FromBase64String(base64));
        }

        /// <summary>The declaration dossier: the organisation and its signed files inside info.node_start.</summary>
        public static byte[] GetHoSoIVAN(List<BaoHiemDienTuThongTinHoSoFileToKhai> files, ThongTinToChuc info)
        {
            return HoSo(info.node_start, writer =>
            {
                writer.WriteElementString("MaSoThue", info.tax_code);
                writer.WriteElementString("TenToChuc", info.ten_to_chuc);
            }, files);
        }

        /// <summary>The first-registration dossier: its details and signed files inside noiDung.node_start.</summary>
        public static byte[] GetHoSoDKLD(List<FileToKhai> files, NoiDungDKLD noiDung)
        {
            return HoSo(noiDung.node_start, writer => writer.WriteElementString("NoiDung", noiDung.noidung), files);
        }

        /// <summary>The message content sent with a declaration dossier to the gateway.</summary>
        public static string TaoGiaoDichToKhai(ThongTinToChuc info)
        {
            return JsonConvert.SerializeObject(new { info.tax_code, info.ten_to_chuc, info.username, ngay_gui = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") });
        }

        private static byte[] HoSo(string nodeStart, Action<XmlWriter> writeDetails, IEnumerable<BaoHiemDienTuThongTinHoSoFileToKhai> files)
        {
            var output = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("HoSo");
                writer.WriteStartElement(nodeStart);
                writeDetails(writer);
                writer.WriteStartElement("ToKhais");
                foreach (BaoHiemDienTuThongTinHoSoFileToKhai file in files)
                {
                    writer.WriteStartElement("ToKhai");
                    writer.WriteElementString("LoaiFile", file.LoaiFile);
                    writer.WriteElementString("MaToKhai", file.MaToKhai);
                    writer.WriteElementString("MoTaToKhai", file.MoTaToKhai);
                    writer.WriteElementString("TenFile", file.TenFile);
                    writer.WriteElementString("DoDaiFile", file.DoDaiFile);
                    writer.WriteElementString("NoiDungFile", file.NoiDungFile);
                    writer.WriteEndElement();
                }
                writer.WriteEndDocument();
            }
            return output.ToArray();
        }

        /// <summary>
        /// Finds the element nodeSign (or makes it under nodeStart, else under the root), removes a
        /// signature already there when nodeReplace, and puts in a new enveloped signature over the
        /// whole document: RSA with SHA-256, the certificate in KeyInfo, the signing time as a SignatureProperty.
        /// </summary>
        private static XmlElement AddSignature(XmlDocument doc, AsymmetricAlgorithm key, KeyInfo keyInfo, string signingTime, string nodeSign, string nodeStart, int mode, bool nodeReplace)
        {
            XmlElement container = (XmlElement)doc.GetElementsByTagName(nodeSign)[0];
            if (container == null)
            {
                XmlNode parent = (nodeStart == null ? null : doc.GetElementsByTagName(nodeStart)[0]) ?? doc.DocumentElement;
                container = (XmlElement)parent.AppendChild(doc.CreateElement(nodeSign, parent.NamespaceURI));
            }
            if (nodeReplace)
            {
                foreach (XmlNode old in container.SelectNodes("*[local-name()='Signature']"))
                    container.RemoveChild(old);
            }

            var signedXml = new SignedXml(doc) { SigningKey = key, KeyInfo = keyInfo };
            signedXml.Signature.Id = SignatureId;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);

            var properties = new XmlDocument();
            properties.LoadXml("<SignatureProperties xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignatureProperty Target=\"#" + SignatureId + "\"><SigningTime></SigningTime></SignatureProperty></SignatureProperties>");
            properties.GetElementsByTagName("SigningTime")[0].InnerText = signingTime;
            signedXml.AddObject(new DataObject { Data = properties.ChildNodes });
            signedXml.ComputeSignature();

            XmlElement signature = (XmlElement)doc.ImportNode(signedXml.GetXml(), true);
            if (mode == CONSTANT.XML_SIGN_MODE_APPENDED)
                container.AppendChild(signature);
            else
                container.PrependChild(signature);
            return signature;
        }
    }
}
