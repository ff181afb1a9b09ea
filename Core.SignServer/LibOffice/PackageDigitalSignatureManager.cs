/*
 * Writes an ECMA-376 package signature into an open Package, either in one call or in two steps.
 * Sign builds and signs at once with the certificate's private key. HashDataFile builds the
 * signature with a throwaway key and returns the digest of SignedInfo, and SignFile later puts the
 * outside signer's value in its place. BuildSignature digests each listed part and each source's
 * selected relationships into a Manifest inside the package Object, adds a signing-time property,
 * and has SignedXml sign that Object by reference. The built signature waits in pendingSignature,
 * so SignFile needs HashDataFile first on the same instance; StoreSignature then writes it as a
 * new part linked from the origin part.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace System.IO.Packaging
{
    /// <summary>
    /// The package digital signature of ECMA-376 Part 2: one XML signature whose package object
    /// holds a Manifest of the signed parts and relationships, stored as a signature part below
    /// the package's digital-signature origin part. HashDataFile and SignFile split the signing
    /// for an outside signer; Sign does both with the certificate's private key.
    /// </summary>
    public class PackageDigitalSignatureManager
    {
        private const string DigitalSignatureNamespace = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string RelationshipTransform = "http://schemas.openxmlformats.org/package/2006/RelationshipTransform";
        private const string OriginRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        private const string SignatureRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
        /// <summary>
        /// Compared exactly with HashAlgorithm: a match selects SHA-1 in Digest and RSA-SHA1 as
        /// SignatureMethod, and any other value selects SHA-256 and RSA-SHA256.
        /// </summary>
        private const string Sha1 = "http://www.w3.org/2000/09/xmldsig#sha1";
        private const string ObjectType = "http://www.w3.org/2000/09/xmldsig#Object";
        /// <summary>
        /// Fixed origin part name; StoreSignature reuses the part when it exists, so every
        /// signature written here hangs off this one origin.
        /// </summary>
        private static readonly Uri OriginUri = new Uri("/_xmlsignatures/origin.sigs", UriKind.Relative);

        /// <summary>
        /// Read for part and relationship digests and written by StoreSignature, so it must be open
        /// with write access before Sign or SignFile.
        /// </summary>
        private readonly Package package;
        /// <summary>
        /// Set by Sign and HashDataFile and read by SignFile and StoreSignature; it is not cleared
        /// after storing.
        /// </summary>
        private XmlDocument pendingSignature;

        public PackageDigitalSignatureManager(Package package)
        {
            this.package = package;
            HashAlgorithm = "http://www.w3.org/2001/04/xmlenc#sha256";
        }

        public CertificateEmbeddingOption CertificateOption { get; set; }

        /// <summary>
        /// Written as-is as every DigestMethod Algorithm, in the Manifest and in SignedInfo; the
        /// constructor sets the SHA-256 URI.
        /// </summary>
        public string HashAlgorithm { get; set; }

        public PackageDigitalSignature Sign(IEnumerable<Uri> parts, X509Certificate certificate, IEnumerable<PackageRelationshipSelector> relationshipSelectors,
            string signatureId, IEnumerable<DataObject> signatureObjects, IEnumerable<Reference> objectReferences)
        {
            // SignedXml signs with PrivateKey directly, so the certificate passed in must carry
            // its private key.
            var cert = new X509Certificate2(certificate);
            pendingSignature = BuildSignature(parts, cert, cert.PrivateKey, relationshipSelectors, signatureId, signatureObjects, objectReferences);
            return StoreSignature();
        }

        /// <summary>
        /// Builds the signature and keeps it; returns the digest of the canonical SignedInfo, which
        /// the outside signer signs (RSA PKCS#1 v1.5) and SignFile then takes.
        /// </summary>
        public byte[] HashDataFile(IEnumerable<Uri> parts, X509Certificate certificate, IEnumerable<PackageRelationshipSelector> relationshipSelectors,
            string signatureId, IEnumerable<DataObject> signatureObjects, IEnumerable<Reference> objectReferences)
        {
            // SignedXml fills in every digest only while signing, so a throwaway key signs first
            // and its SignatureValue is replaced in SignFile.
            using (var throwawayKey = new RSACryptoServiceProvider(1024))
                pendingSignature = BuildSignature(parts, new X509Certificate2(certificate), throwawayKey, relationshipSelectors, signatureId, signatureObjects, objectReferences);
            // Copying SignedInfo into a document of its own makes the C14N output cover that
            // element alone, which is what the RSA signature is computed over.
            var signedInfo = new XmlDocument();
            signedInfo.AppendChild(signedInfo.ImportNode(pendingSignature.GetElementsByTagName("SignedInfo", SignedXml.XmlDsigNamespaceUrl)[0], true));
            return Digest(Canonicalize(signedInfo));
        }

        public PackageDigitalSignature SignFile(byte[] signedHash)
        {
            // Only SignatureValue changes; SignedInfo and its digests stay as HashDataFile built
            // them, so signedHash must be the signer's value over the digest HashDataFile
            // returned. The bytes are stored as base64 without checks.
            pendingSignature.GetElementsByTagName("SignatureValue", SignedXml.XmlDsigNamespaceUrl)[0].InnerText = Convert.ToBase64String(signedHash);
            return StoreSignature();
        }

        /// <summary>
        /// Builds the package Object (Manifest plus SignatureProperties) in its own document, hands
        /// it to SignedXml as a DataObject referenced by #idPackageObject, signs with key and
        /// returns the Signature element as the root of a fresh document.
        /// </summary>
        private XmlDocument BuildSignature(IEnumerable<Uri> parts, X509Certificate2 certificate, AsymmetricAlgorithm key, IEnumerable<PackageRelationshipSelector> relationshipSelectors,
            string signatureId, IEnumerable<DataObject> signatureObjects, IEnumerable<Reference> objectReferences)
        {
            var doc = new XmlDocument();
            XmlElement packageObject = doc.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
            packageObject.SetAttribute("Id", "idPackageObject");
            XmlElement manifest = (XmlElement)packageObject.AppendChild(doc.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl));
            foreach (Uri uri in parts)
            {
                // Each part is digested as its raw bytes; its manifest URI carries the content
                // type as a query, so part /a.xml of type text/xml gives
                // /a.xml?ContentType=text/xml. A URI missing from the package makes GetPart throw.
                PackagePart part = package.GetPart(uri);
                using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
                    AddManifestReference(manifest, uri + "?ContentType=" + part.ContentType, null, Digest(stream));
            }
            // Grouping by SourceUri gives each source one manifest reference for its relationships
            // part, however many Ids are selected. SelectorType is not read, and each
            // SelectionCriteria is taken as a relationship Id.
            foreach (var source in relationshipSelectors.GroupBy(s => s.SourceUri))
            {
                // The relationship transform keeps the selected relationships only, sorted by Id,
                // each with its TargetMode written out; C14N follows.
                XmlElement transform = doc.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl);
                transform.SetAttribute("Algorithm", RelationshipTransform);
                // The relationships XML is rebuilt from the package's relationship objects rather
                // than read from the stored part, and the digest covers the C14N of this rebuilt
                // XML.
                var relationships = new XmlDocument();
                XmlNode root = relationships.AppendChild(relationships.CreateElement("Relationships", RelationshipsNamespace));
                // Ordinal order compares characters by code, so Ids rId2 and rId10 come out as
                // rId10 then rId2, in both the RelationshipReference list and the rebuilt XML.
                foreach (string id in source.Select(s => s.SelectionCriteria).OrderBy(id => id, StringComparer.Ordinal))
                {
                    XmlElement reference = (XmlElement)transform.AppendChild(doc.CreateElement("mdssi", "RelationshipReference", DigitalSignatureNamespace));
                    reference.SetAttribute("SourceId", id);
                    // Source "/" reads package-level relationships and any other source reads that
                    // part's relationships; an Id that is not there makes GetRelationship throw.
                    PackageRelationship relationship = source.Key.OriginalString == "/" ? package.GetRelationship(id) : package.GetPart(source.Key).GetRelationship(id);
                    XmlElement element = (XmlElement)root.AppendChild(relationships.CreateElement("Relationship", RelationshipsNamespace));
                    element.SetAttribute("Id", relationship.Id);
                    element.SetAttribute("Type", relationship.RelationshipType);
                    element.SetAttribute("Target", relationship.TargetUri.OriginalString);
                    // The enum name, Internal or External, is written even for Internal.
                    element.SetAttribute("TargetMode", relationship.TargetMode.ToString());
                }
                XmlElement c14n = doc.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl);
                c14n.SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
                // Source /word/document.xml gives /word/_rels/document.xml.rels, and source /
                // gives /_rels/.rels.
                Uri relationshipPart = PackUriHelper.GetRelationshipPartUri(source.Key);
                // The two transforms are only listed in the reference; the digest beside them is
                // already computed here.
                AddManifestReference(manifest, relationshipPart + "?ContentType=application/vnd.openxmlformats-package.relationships+xml",
                    new[] { transform, c14n }, Digest(Canonicalize(relationships)));
            }
            XmlElement property = (XmlElement)packageObject.AppendChild(doc.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl))
                .AppendChild(doc.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl));
            property.SetAttribute("Id", "idSignatureTime");
            // Points at the same signatureId that becomes the Signature's Id below, tying the time
            // to this signature.
            property.SetAttribute("Target", "#" + signatureId);
            XmlNode time = property.AppendChild(doc.CreateElement("mdssi", "SignatureTime", DigitalSignatureNamespace));
            time.AppendChild(doc.CreateElement("mdssi", "Format", DigitalSignatureNamespace)).InnerText = "YYYY-MM-DDThh:mm:ssTZD";
            // UTC with a literal Z suffix, in the pattern the Format element declares.
            time.AppendChild(doc.CreateElement("mdssi", "Value", DigitalSignatureNamespace)).InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

            // No document is given, so the #idPackageObject reference resolves against the
            // DataObject added below.
            var signedXml = new SignedXml { SigningKey = key };
            signedXml.Signature.Id = signatureId;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = HashAlgorithm == Sha1 ? SignedXml.XmlDsigRSASHA1Url : SignedXml.XmlDsigRSASHA256Url;
            var dataObject = new DataObject();
            dataObject.LoadXml(packageObject);
            signedXml.AddObject(dataObject);
            // Added before the caller's references, so the package object is always the first
            // Reference.
            signedXml.AddReference(new Reference("#idPackageObject"));
            foreach (DataObject signatureObject in signatureObjects)
                signedXml.AddObject(signatureObject);
            foreach (Reference reference in objectReferences)
                signedXml.AddReference(reference);
            // Every reference, the caller's included, gets the Object type and HashAlgorithm as
            // its digest method, overriding whatever objectReferences carried.
            foreach (Reference reference in signedXml.SignedInfo.References)
            {
                reference.Type = ObjectType;
                reference.DigestMethod = HashAlgorithm;
            }
            var keyInfo = new KeyInfo();
            // Only the signer's certificate goes into KeyInfo, not its chain.
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            // PreserveWhitespace keeps the signed markup unchanged when the document is saved, so
            // the computed digests still match it.
            var signature = new XmlDocument { PreserveWhitespace = true };
            signature.AppendChild(signature.ImportNode(signedXml.GetXml(), true));
            return signature;
        }

        /// <summary>
        /// Writes a Reference by hand into the manifest's own document; the transforms passed in
        /// must belong to that document, and null means no Transforms element.
        /// </summary>
        private void AddManifestReference(XmlElement manifest, string uri, XmlElement[] transforms, byte[] digest)
        {
            XmlDocument doc = manifest.OwnerDocument;
            XmlElement reference = (XmlElement)manifest.AppendChild(doc.CreateElement("Reference", SignedXml.XmlDsigNamespaceUrl));
            reference.SetAttribute("URI", uri);
            if (transforms != null)
            {
                XmlNode list = reference.AppendChild(doc.CreateElement("Transforms", SignedXml.XmlDsigNamespaceUrl));
                foreach (XmlElement transform in transforms)
                    list.AppendChild(transform);
            }
            ((XmlElement)reference.AppendChild(doc.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl))).SetAttribute("Algorithm", HashAlgorithm);
            reference.AppendChild(doc.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl)).InnerText = Convert.ToBase64String(digest);
        }

        /// <summary>
        /// Inclusive C14N of the whole document without comments, returned as a stream for Digest.
        /// </summary>
        private static Stream Canonicalize(XmlDocument doc)
        {
            var transform = new XmlDsigC14NTransform();
            transform.LoadInput(doc);
            return (Stream)transform.GetOutput(typeof(Stream));
        }

        private byte[] Digest(Stream data)
        {
            using (var hash = HashAlgorithm == Sha1 ? (System.Security.Cryptography.HashAlgorithm)SHA1.Create() : SHA256.Create())
                return hash.ComputeHash(data);
        }

        private PackageDigitalSignature StoreSignature()
        {
            // The origin part and its package relationship are created only when missing, so
            // repeated signing adds no second origin.
            PackagePart origin = package.PartExists(OriginUri) ? package.GetPart(OriginUri)
                : package.CreatePart(OriginUri, "application/vnd.openxmlformats-package.digital-signature-origin");
            if (!package.GetRelationshipsByType(OriginRelationshipType).Any())
                package.CreateRelationship(OriginUri, TargetMode.Internal, OriginRelationshipType);
            // A GUID in N format is 32 hex digits without dashes, so each call writes a fresh part
            // and earlier signatures stay.
            var signatureUri = new Uri("/_xmlsignatures/sig" + Guid.NewGuid().ToString("N") + ".xml", UriKind.Relative);
            PackagePart signaturePart = package.CreatePart(signatureUri, "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
            using (Stream stream = signaturePart.GetStream(FileMode.Create))
                pendingSignature.Save(stream);
            origin.CreateRelationship(signatureUri, TargetMode.Internal, SignatureRelationshipType);
            return new PackageDigitalSignature(signaturePart);
        }
    }

    /// <summary>A signature written into a package by PackageDigitalSignatureManager.</summary>
    public class PackageDigitalSignature
    {
        internal PackageDigitalSignature(PackagePart signaturePart)
        {
            SignaturePart = signaturePart;
        }

        public PackagePart SignaturePart { get; }
    }

    /// <summary>Selects the relationships of one source part by Id for signing (Mono's own class throws NotImplementedException).</summary>
    public class PackageRelationshipSelector
    {
        /// <summary>
        /// sourceUri "/" selects package-level relationships; selectionCriteria is read as one
        /// relationship Id of that source.
        /// </summary>
        public PackageRelationshipSelector(Uri sourceUri, PackageRelationshipSelectorType selectorType, string selectionCriteria)
        {
            SourceUri = sourceUri;
            SelectorType = selectorType;
            SelectionCriteria = selectionCriteria;
        }

        public Uri SourceUri { get; }

        public PackageRelationshipSelectorType SelectorType { get; }

        public string SelectionCriteria { get; }
    }
}
