/*
 * Splits Office package signing into two calls so that the private key can stay with a remote
 * signer. HashFile opens the package at filePath, collects the parts and relationships reachable
 * from its office-document relationships, and gets the digest to be signed from the signature
 * manager. It then parks the open package and that manager in MemoryCache.Default under the file
 * path. SignFile checks the returned RSA signature against that digest with the given
 * certificate's public key, then takes the cached pair and finishes the signature. SignFile must
 * use the same file path and come before the cache entry expires.
 */
using Core.SignServer.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;

namespace Core.SignServer.LibOffice
{

    public class OfficeRemoteSigning
    {
        /// <summary>
        /// Returns the digest Base64-encoded in HashValue and the cache key in FilePath, both of
        /// which SignFile needs. digestAlg is matched exactly: "SHA-1" or "SHA-256" set the
        /// manifest algorithm, and any other value leaves alg empty and the manager's algorithm
        /// unchanged. On any failure the package is closed and the exception rethrown, so nothing
        /// is cached.
        /// </summary>
        public static HashObject HashFile(string CertBase64, string filePath, string signPlaceId = null, string pathXml = "", string digestAlg = "")
        {
            byte[] hashValue = null;

            Package package = null;
            PackageDigitalSignatureManager signatureManager = null;
            try
            {
                package = Package.Open(filePath);

                // Only the public certificate is needed here, because the signature value comes
                // later from the remote signer.
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(CertBase64));

                List<Uri> parts = new List<Uri>();
                List<PackageRelationshipSelector> relSelectors =
                    new List<PackageRelationshipSelector>();
                // Signable parts and relationship selectors are gathered starting from each
                // office-document relationship of the package root.
                foreach (PackageRelationship relationship in
                    package.GetRelationshipsByType(Utils.RT_OfficeDocument))
                {
                    Utils.AddSignableItems(relationship, parts, relSelectors);
                }
                signatureManager = new PackageDigitalSignatureManager(package);
                signatureManager.CertificateOption = CertificateEmbeddingOption.InSignaturePart;
                // The same signature ID goes into the office object and the manager call, so both
                // describe one signature.
                string signatureID = Utils.SignatureID;
                string alg = "";
                if(digestAlg == "SHA-1")
                {
                    alg = Utils.ManifestHashAlgorithmSha1;
                    signatureManager.HashAlgorithm = Utils.ManifestHashAlgorithmSha1;
                }
                else if(digestAlg == "SHA-256")
                {
                    alg = Utils.ManifestHashAlgorithmSha256;
                    signatureManager.HashAlgorithm = Utils.ManifestHashAlgorithmSha256;
                }
                DataObject dataObject = Utils.CreateOfficeObject(signatureID, alg, signPlaceId, pathXml);
                // The reference targets the office object by its ID, which puts that object under
                // the signature.
                Reference reference = new Reference("#" + Utils.OfficeObjectID);


                hashValue = signatureManager.HashDataFile(
                    parts,
                    cert,
                    relSelectors,
                    signatureID,
                    new DataObject[] { dataObject },
                    new Reference[] { reference });

            }
            catch (Exception ex)
            {
                // With no cache entry yet, nothing else would close the package after a failure.
                if (package != null)
                    package.Close();
                throw ex;
            }

            // Save context
            var dic = new Dictionary<string, object>();
            // SignFile reuses this exact package and manager instead of reopening the file.
            dic.Add("package", package);
            dic.Add("signatureManager", signatureManager);

            ObjectCache cache = MemoryCache.Default;

            var cacheItemPolicy = new CacheItemPolicy();

            // Sessions last 30 seconds; after that SignFile cannot find the entry and hashing must
            // be run again. The package is closed when its entry leaves the cache.
            cacheItemPolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(30);
            // The callback casts the cached value back to the dictionary, so the "package" key
            // must always hold a Package.
            cacheItemPolicy.RemovedCallback = removed => ((Package)((Dictionary<string, object>)removed.CacheItem.Value)["package"]).Close();
            // The cache is keyed by file path, so a second session on the same file replaces the
            // first one's entry.
            cache.Set(filePath, dic, cacheItemPolicy);
            var obj = new HashObject();
            obj.HashValue = Convert.ToBase64String(hashValue);
            obj.FilePath = filePath;
            return obj;
        }

        /// <summary>
        /// signatureBase64 must be an RSA signature over the exact digest HashFile returned, and
        /// digestAlg is turned into an OID through CryptoConfig.MapNameToOID for the check. Returns
        /// true on success; any failure closes the package and rethrows.
        /// </summary>
        public static bool SignFile(HashObject hashObject, string CertBase64, string signatureBase64, string digestAlg)
        {
            bool result = false;
            Package package = null;
            try
            {
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(CertBase64));
                byte[] signedhash = Convert.FromBase64String(signatureBase64);
                // The cast requires an RSA public key; a certificate with another key type throws
                // InvalidCastException.
                RSACryptoServiceProvider csp = (RSACryptoServiceProvider)cert.PublicKey.Key;
                bool verify = csp.VerifyHash(Convert.FromBase64String(hashObject.HashValue),
                    CryptoConfig.MapNameToOID(digestAlg), signedhash);
                // Verifying first rejects a wrong signature or certificate before the cached
                // package is touched.
                if (!verify)
                    throw new Exception("Can't verify sig&hash ");
                ObjectCache cache = MemoryCache.Default;
                var dic = cache.Get(hashObject.FilePath) as Dictionary<string, object>;    
                package = dic != null ? (Package)dic["package"] : null;
                PackageDigitalSignatureManager signatureManager = dic != null ? (PackageDigitalSignatureManager)dic["signatureManager"] : null;
                // The entry is absent after the 30-second expiry, after another session on the
                // same path replaced it, or if HashFile was never run for this path.
                if (package == null || signatureManager == null)
                {
                    throw new Exception("Can't load the cached file! If sign session is timeout, pls send again.");
                }
                PackageDigitalSignature signature = signatureManager.SignFile(signedhash);
                package.Close();
                result = true;
            }
            catch (Exception ex)
            {
                if (package != null)
                    package.Close();
                throw ex;
            }
            finally
            {
                if (package != null)
                    package.Close();
            }
            return result;
        }

        /// <summary>
        /// Next(65, 90) returns 65 through 89, so each character is an uppercase letter from 'A' to
        /// 'Y'; a size of 3 might give "QBX", and a size of 0 or less gives an empty string.
        /// </summary>
        public static string RandomString(int sizeOfString)
        {

            StringBuilder str_build = new StringBuilder();

            char letter;
            Random r1 = new Random();
            for (int i = 0; i < sizeOfString; i++)
            {
                letter = Convert.ToChar(Convert.ToInt32(r1.Next(65, 90)));
                str_build.Append(letter);
            }
            return str_build.ToString();
        }

        /// <summary>
        /// Reads the whole file into one buffer sized from FileInfo.Length; the stream and reader
        /// are closed even if reading throws.
        /// </summary>
        public static byte[] FileToByteArray(string fileName)
        {
            byte[] buff = null;
            FileStream fs = new FileStream(fileName,
                                           FileMode.Open,
                                           FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            try
            {
                long numBytes = new FileInfo(fileName).Length;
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
}
