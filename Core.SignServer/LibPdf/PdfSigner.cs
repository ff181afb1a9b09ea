/*
 * Signs PDFs in two phases around an RSA signature made outside the PDF code. CreateHash prepares
 * the document through PdfSignature and returns the digest to sign. It also saves the prepared
 * bytes and a JSON record in the system temp folder under a key, by default a new GUID.
 * InsertSignature later reloads them by that key, embeds the signature and deletes the temp files.
 * The SignFile overloads run both phases in-process with the certificate's own RSA private key,
 * while SignToolDefaultLocation stops after hashing so a separate tool can sign. SignatureInfo
 * carries the visible stamp's layout and labels, and SavedInfo is the JSON record passed between
 * the phases.
 */
using Core.SignServer.Common;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Core.SignServer.LibPdf
{
    /// <summary>
    /// Settings for the visible signature stamp and its text, passed through to
    /// PdfSignature.CreateHash.
    /// </summary>
    public class SignatureInfo
    {
        public string reason { get; set; }
        public string contact { get; set; }
        public string location { get; set; }
        public string signerLabel { get; set; }
        public string signDateLabel { get; set; }
        public int pageNum { get; set; }
        public int visibleX { get; set; }
        public int visibleY { get; set; }
        public int visibleWidth { get; set; }
        public int visibleHeight { get; set; }

        /// <summary>
        /// The defaults place a 200 by 50 box at 0,0 on page 1, with a placeholder reason, an empty
        /// location and preset labels.
        /// </summary>
        public SignatureInfo()
        {
            visibleX = 0;
            visibleY = 0;
            visibleWidth = 200;
            visibleHeight = 50;
            pageNum = 1;
            reason = "Reason";
            location = "";
            signerLabel = "Đại diện hợp pháp của người bán";
            signDateLabel = "Ngày ký";
        }
    }


    public class PdfSigner
    {
        #region OthersMethod

        /// <summary>
        /// Both SignFile overloads need a certificate whose PrivateKey is an RSA provider, or the
        /// cast fails. CreateHash is given no hash algorithm, so the name it reports back in
        /// HashAlgorithm is mapped to an OID for SignHash.
        /// </summary>
        public static PDFSignedFile SignFile(string sourcePath, X509Certificate2 cert, SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName)
        {

            var base64Cert = Convert.ToBase64String(cert.RawData);
            var hashObj = CreateHash(sourcePath, base64Cert, sigInfo, signFieldName, signDate, companyName, null);
            var privateKey = ((RSACryptoServiceProvider)cert.PrivateKey);
            var hash = Convert.FromBase64String(hashObj.HashValue);
            byte[] signedMessageBytes = privateKey.SignHash(hash, CryptoConfig.MapNameToOID(hashObj.HashAlgorithm));
            // RandomID is the temp-file key chosen in CreateHash, so InsertSignature finds the
            // prepared file and removes the temp files.
            return InsertSignature(hashObj.RandomID, signedMessageBytes);
        }

        public static PDFSignedFile SignFile(byte[] content, X509Certificate2 cert, SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName)
        {

            var base64Cert = Convert.ToBase64String(cert.RawData);
            // Passing an empty key makes CreateHash generate a new GUID key.
            var hashObj = CreateHash(content, base64Cert, sigInfo, signFieldName, signDate, companyName, null, "");
            var privateKey = ((RSACryptoServiceProvider)cert.PrivateKey);
            var hash = Convert.FromBase64String(hashObj.HashValue);
            byte[] signedMessageBytes = privateKey.SignHash(hash, CryptoConfig.MapNameToOID(hashObj.HashAlgorithm));
            return InsertSignature(hashObj.RandomID, signedMessageBytes);
        }
        /// <summary>
        /// Stamps the last page with a 200 by 60 box, using MST as the signature field name, and
        /// writes the signed result over the input file.
        /// </summary>
        public static void SignDefaultLocation(string urlFile, X509Certificate2 cert, string MST, string companyName)
        {
            // The reader is used only to count pages, so that pageNum points at the last page.
            var reader = new PdfReader(urlFile);
            int numberOfPages = reader.NumberOfPages;
            reader.Close();
            var sigInfo = new SignatureInfo
            {
                visibleX = 0,
                visibleY = 0,
                visibleWidth = 200,
                visibleHeight = 60,
                pageNum = numberOfPages,
                reason = "Mã Số Thuế : ",
                location = "",
                signerLabel = "Đại diện hợp pháp của người bán",
                signDateLabel = "Ngày ký"
            };
            var psefile = SignFile(urlFile, cert, sigInfo, MST, DateTime.Now, companyName);
            // Overwrites the source file in place with the signed document.
            psefile.SaveToDisk(urlFile);
        }
        /// <summary>
        /// Runs only the hashing phase with the same layout as SignDefaultLocation but a box 70
        /// high. The caller gets the digest plus RandomID and must later pass that key and the
        /// external signature to InsertSignature.
        /// </summary>
        public static HashObject SignToolDefaultLocation(string urlFile, string base64Cert, string MST, string companyName)
        {
            var reader = new PdfReader(urlFile);
            int numberOfPages = reader.NumberOfPages;
            reader.Close();
            var sigInfo = new SignatureInfo
            {
                visibleX = 0,
                visibleY = 0,
                visibleWidth = 200,
                visibleHeight = 70,
                pageNum = numberOfPages,
                reason = "Mã Số Thuế : ",
                location = "",
                signerLabel = "Đại diện hợp pháp của người bán",
                signDateLabel = "Ngày ký"
            };
            var hashObj = CreateHash(urlFile, base64Cert, sigInfo, MST, DateTime.Now, companyName);
            // FilePath is filled only in this method, so callers here get back the path they
            // passed in.
            hashObj.FilePath = urlFile;

            return hashObj;
        }

        #endregion



        #region ForSignTool


        /// <summary>
        /// With an empty key, a new GUID is used; the key names three temp files: key.ph for the
        /// prepared PDF, key.json for SavedInfo and key.hashObj.json for the returned object. For
        /// example, key "abc" gives "abc.ph" in the temp folder. The dictionary from PdfSignature
        /// holds "hash", which is returned for signing, and "plainHash", which is saved for the
        /// insertion phase.
        /// </summary>
        public static HashObject CreateHash(byte[] sourceContent, string base64Cert, SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName, string hashAlgorithm = null, string key = "")
        {
            if (string.IsNullOrEmpty(key))
                key = Guid.NewGuid().ToString();
            string tempDestPath = TempFilePath(key, ".ph");
            var sig = new PdfSignature(hashAlgorithm);
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(Convert.FromBase64String(base64Cert));
            }
            catch (Exception ex)
            {
                // Any certificate parse error is replaced by this fixed message, and the original
                // error is dropped.
                throw new Exception("input certificates is not valid!");
            }
            string hAlgName;
            // InsertSignature later reads tempDestPath, so this call leaves the prepared document
            // there; hAlgName receives the algorithm actually used.
            var hashObj = sig.CreateHash(sourceContent, tempDestPath, signFieldName, cert,
                sigInfo, signDate, companyName, out hAlgName);

            var obj = new HashObject();
            obj.RandomID = key;
            obj.HashValue = Convert.ToBase64String(hashObj["hash"]);
            obj.HashAlgorithm = hAlgName;

            try
            {
                string savedfile = TempFilePath(key, ".json");
                var savedInfo = new SavedInfo()
                {
                    base64Hash = Convert.ToBase64String(hashObj["plainHash"]),
                    base64Cert = base64Cert,
                    signDateString = signDate.ToString("yyyyMMddHHmmss"),
                    hashAlgorithmName = hAlgName,
                    signFieldName = signFieldName
                };
                var saveString = JsonConvert.SerializeObject(savedInfo);
                File.WriteAllText(savedfile, saveString);


                // A copy of the returned HashObject, stored under the same key.
                string savedHashObjfile = TempFilePath(key, ".hashObj.json");

                File.WriteAllText(savedHashObjfile, JsonConvert.SerializeObject(obj));
            }
            catch (Exception ex)
            {
                throw new Exception("Can't save temp file!");
            }
            return obj;
        }

        /// <summary>
        /// Loads the file and delegates to the byte overload, which generates a fresh GUID key
        /// because no key is passed.
        /// </summary>
        public static HashObject CreateHash(string sourcePath, string base64Cert, SignatureInfo sigInfo, string signFieldName, DateTime signDate, string companyName, string hashAlgorithm = null)
        {
            byte[] sourceContent;
            try
            {
                sourceContent = File.ReadAllBytes(sourcePath);
            }
            catch (Exception ex)
            {
                throw new Exception("The source file is not exist or bad access!");
            }


            return CreateHash(sourceContent, base64Cert, sigInfo, signFieldName, signDate, companyName, hashAlgorithm);
        }

        /// <summary>
        /// key must be the RandomID from CreateHash; if its temp files are gone, reading them
        /// throws.
        /// </summary>
        public static PDFSignedFile InsertSignature(string key, byte[] externalSignature)
        {
            string tempDestPath = TempFilePath(key, ".ph");
            string savedfile = TempFilePath(key, ".json");

            DateTime signDate;
            byte[] hashValue;
            X509Certificate2 cert;
            SavedInfo savedInfo;
            try
            {
                string savedString = File.ReadAllText(savedfile);

                savedInfo = JsonConvert.DeserializeObject<SavedInfo>(savedString);

                hashValue = Convert.FromBase64String(savedInfo.base64Hash);
                // Parses with the same format string that CreateHash wrote; the null provider
                // means the current culture is used.
                signDate = DateTime.ParseExact(savedInfo.signDateString, "yyyyMMddHHmmss", null);
                cert = new X509Certificate2(Convert.FromBase64String(savedInfo.base64Cert));
            }
            catch (Exception ex)
            {
                throw new Exception("The saved info is not valid!" + ex.Message);
            }
            byte[] content;
            try
            {
                content = File.ReadAllBytes(tempDestPath);
            }
            catch (Exception ex)
            {
                throw new Exception("Can't read temp file!");
            }
            var sig = new PdfSignature(null);
            // The certificate from SavedInfo is passed as a one-element list, and the field name
            // comes from the saved record rather than from the caller.
            PDFSignedFile signedFile = sig.InsertSignature(content, hashValue, externalSignature, new List<X509Certificate2>() { cert }, signDate, savedInfo.signFieldName);
            try
            {
                // The three temp files are deleted only after the signed file is built; if any
                // delete throws, the signed result is not returned.
                File.Delete(tempDestPath);
                File.Delete(savedfile);
                File.Delete(TempFilePath(key, ".hashObj.json"));
            }
            catch (Exception exc)
            {
                throw new Exception("can't delete temp file!");
            }

            return signedFile;
        }

        /// <summary>
        /// Builds the full path as temp folder plus key plus suffix and rejects any result that
        /// resolves outside the temp folder. A key such as "..\x" climbs to the parent folder and
        /// throws, which keeps callers' keys inside that folder.
        /// </summary>
        private static string TempFilePath(string key, string suffix)
        {
            string tempDir = Path.GetFullPath(Path.GetTempPath());
            string fullPath = Path.GetFullPath(tempDir + key + suffix);
            if (!fullPath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                throw new Exception("The key is not valid!");
            return fullPath;
        }



        #endregion


    }

    /// <summary>
    /// Record written as JSON by CreateHash and read back by InsertSignature; the property names
    /// are the JSON keys, so renaming one breaks reading temp files written earlier.
    /// </summary>
    public class SavedInfo
    {
        public string base64Hash { get; set; }
        public string base64Cert { get; set; }
        public string signDateString { get; set; }
        public string hashAlgorithmName { get; set; }
        public string signFieldName { get; set; }
    }
}
