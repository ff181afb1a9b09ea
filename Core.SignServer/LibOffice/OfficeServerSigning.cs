/*
 * Signs an Office Open XML package in place. It gathers the parts and relationships reachable from
 * the package's root officeDocument relationships, picks the digest algorithm, and builds the
 * office data object from the template. PackageDigitalSignatureManager then writes a signature
 * that embeds the certificate and references that object. The package is closed on every path,
 * which commits the signature to the file.
 */
using System;

using System.Security.Cryptography.X509Certificates;
using Core.SignServer.Common;


namespace Core.SignServer.LibOffice
{

    public class OfficeServerSigning
    {
        public static bool SignFile(string filePath, X509Certificate2 Cert, string signPlaceId = null, string digestAlg = "", string pathXml = "")
        {
            bool retVal = false;
            System.IO.Packaging.Package officeDocumentPackage = null;
            try
            {
                var partsToSign = new System.Collections.Generic.List<Uri>();
                var relationshipsToSign = new System.Collections.Generic.List<System.IO.Packaging.PackageRelationshipSelector>();

                // Opening with only a path gives read-write access and creates the file if it is
                // absent, so the signature is written into the same file.
                officeDocumentPackage = System.IO.Packaging.Package.Open(filePath);

                foreach (var relationship in officeDocumentPackage.GetRelationshipsByType(Utils.RT_OfficeDocument))
                {
                    Utils.AddSignableItems(relationship, partsToSign, relationshipsToSign);
                }

                var digitalSignatureManager = new System.IO.Packaging.PackageDigitalSignatureManager(officeDocumentPackage);
                // Stores the signing certificate inside the signature part instead of in a
                // separate part.
                digitalSignatureManager.CertificateOption = System.IO.Packaging.CertificateEmbeddingOption.InSignaturePart;

                var signatureID = Utils.SignatureID;


                // Any digestAlg other than "sha-1" or "sha-256", including the default empty
                // string, leaves the manifest hash algorithm empty in the template and the
                // manager's algorithm at its default.
                string hashAlgorithm = "";
                if (digestAlg == "sha-1")
                {
                    hashAlgorithm = Utils.ManifestHashAlgorithmSha1;
                    digitalSignatureManager.HashAlgorithm = Utils.ManifestHashAlgorithmSha1;
                }
                else if (digestAlg == "sha-256")
                {
                    hashAlgorithm = Utils.ManifestHashAlgorithmSha256;
                    digitalSignatureManager.HashAlgorithm = Utils.ManifestHashAlgorithmSha256;
                }

                // The same algorithm URI is written into the template, so the manifest text and
                // the manager's hashing agree.
                var officeObject = Utils.CreateOfficeObject(signatureID, hashAlgorithm, signPlaceId, pathXml);

                //Create reference object for package
                var packageObject = new System.Security.Cryptography.Xml.Reference(Utils.PackageUri + Utils.OfficeObjectID);

                // The "#idOfficeObject" reference adds the office data object to the signed
                // content, alongside the collected parts and relationships.
                digitalSignatureManager.Sign(partsToSign, Cert, relationshipsToSign, signatureID, new[] { officeObject }, new[] { packageObject });

                // Any failure leaves as an exception, so this method returns true or throws and
                // never returns false.
                retVal = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closing flushes the new signature part to disk, and this also runs when signing
                // fails.
                if(officeDocumentPackage != null)
                    officeDocumentPackage.Close();
            }

            return retVal;
        }
    }
}
