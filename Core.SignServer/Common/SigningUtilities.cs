/*
 * Helpers for signing Open Packaging Convention documents. AddSignableItems walks a package's
 * relationship graph to collect the parts and relationship selectors to sign. CreateOfficeObject
 * builds the signature's embedded data object from an XML template. Shared constants fix the
 * signature ID and object ID that the signature XML and its package reference must agree on. The
 * file also has byte-level file helpers, a random-letter generator and two simple data holders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Core.SignServer.Common
{
    public class PDFSignedFile
    {
        public byte[] Content { get; set; }

        /// <summary>
        /// Writes Content to path. FileMode.Create replaces any existing file, and the finally
        /// block closes the stream even if the write throws.
        /// </summary>
        public void SaveToDisk(string path) {
            FileStream writer = new FileStream(path, FileMode.Create);
            try
            {
                writer.Write(this.Content, 0, this.Content.Length);
                writer.Flush();
            }
            finally
            {
                writer.Close();
            }
        }
    }
    public class Utils
    {
        /// <summary>
        /// Used by SignFile both as the signature Id given to the signature manager and as template
        /// argument {0}.
        /// </summary>
        public static readonly string SignatureID = "idPackageSignature";
        public static readonly string ManifestHashAlgorithmSha1 = "http://www.w3.org/2000/09/xmldsig#sha1";
        public static readonly string ManifestHashAlgorithmSha256 = "http://www.w3.org/2001/04/xmlenc#sha256";
        /// <summary>
        /// Any Id set by the template is overwritten with this value, and the package reference
        /// built from PackageUri plus this ID must match it for the object to be covered by the
        /// signature.
        /// </summary>
        public static readonly string OfficeObjectID = "idOfficeObject";
        public static readonly string RT_OfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        internal static readonly string PackageUri = "#";


        /// <summary>
        /// Adds a selector for this relationship. For an internal target, it resolves the part URI
        /// against the source and adds that part only the first time the part is seen, then
        /// recurses into the part's own relationships. The Contains check stops relationship cycles
        /// from recursing forever. External targets contribute only the selector.
        /// </summary>
        public static void AddSignableItems(System.IO.Packaging.PackageRelationship relationship, List<Uri> partsToSign, List<System.IO.Packaging.PackageRelationshipSelector> relationshipsToSign)
        {
            var relationshipSelector = new System.IO.Packaging.PackageRelationshipSelector(relationship.SourceUri, System.IO.Packaging.PackageRelationshipSelectorType.Id, relationship.Id);
            relationshipsToSign.Add(relationshipSelector);
            if (relationship.TargetMode == System.IO.Packaging.TargetMode.Internal)
            {
                var relationshipPart = relationship.Package.GetPart(System.IO.Packaging.PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri));

                if (!partsToSign.Contains(relationshipPart.Uri))
                {
                    partsToSign.Add(relationshipPart.Uri);
                    foreach (var childRelationship in relationshipPart.GetRelationships())
                    {
                        AddSignableItems(childRelationship, partsToSign, relationshipsToSign);
                    }
                }
            }
        }

        // Create object from the xml template file
        public static DataObject CreateOfficeObject(string signatureID, string manifestHashAlgorithm, string signPlaceId, string pathXml)
        {
            var xml = new XmlDocument();
            var xmlOrg = new XmlDocument();
            xmlOrg.Load(pathXml);

            // The template is used as a composite format string: {0} takes the signature ID, {1}
            // the manifest hash algorithm, and {2} the place ID when one is given. Literal braces
            // in the template must be doubled, and a {2} placeholder with a blank place ID throws
            // FormatException.
            if (String.IsNullOrWhiteSpace(signPlaceId))
                xml.LoadXml(String.Format(xmlOrg.OuterXml, signatureID, manifestHashAlgorithm));
            else
                xml.LoadXml(String.Format(xmlOrg.OuterXml, signatureID, manifestHashAlgorithm, signPlaceId));

            var dataObject = new DataObject();
            dataObject.LoadXml(xml.DocumentElement);
            // Set after LoadXml so the ID always equals OfficeObjectID, whatever the template
            // contains.
            dataObject.Id = OfficeObjectID;
            return dataObject;
        }

        public static string RandomString(int sizeOfString)
        {
            Random random = new Random();
            string txtRandom = "";
            char charRandom;
            for (int i = 0; i < sizeOfString; i++)
            {
                // Random.Next excludes its upper bound, so each character comes from code points
                // 65 through 89.
                charRandom = Convert.ToChar(Convert.ToInt32(random.Next(65, 90)));
                txtRandom += charRandom;
            }
            return txtRandom;

        }

        public static byte[] FileToByteArray(string fileName)
        {
            byte[] buff = null;
            System.IO.FileStream fs = new System.IO.FileStream(fileName,
                                           System.IO.FileMode.Open,
                                           System.IO.FileAccess.Read);
            System.IO.BinaryReader br = new System.IO.BinaryReader(fs);
            try
            {
                // The buffer is sized from FileInfo.Length, so the whole file is read in one call.
                long numBytes = new System.IO.FileInfo(fileName).Length;
                buff = br.ReadBytes((int)numBytes);
            }
            finally
            {
                fs.Close();
                br.Close();
            }
            return buff;
        }
    }

    [Serializable()]
    public class HashObject
    {
        public string HashValue { get; set; }
        public string FilePath { get; set; }
        public string Message { get; set; }
        public string RandomID { get; set; }
        public string XmlSigned { get; set; }
        public string HashAlgorithm { get; set; }

        public HashObject(string HashValue, string FilePath)
        {
            this.HashValue = HashValue;
            this.FilePath = FilePath;
        }

        public HashObject()
        {
        }
    }
}
