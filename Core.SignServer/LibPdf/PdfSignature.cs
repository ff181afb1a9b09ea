/*
 * Signs a PDF in two passes so the private key can stay outside this class. CreateHash picks a
 * hash algorithm, writes a copy of the PDF with a visible but empty signature field to a temp
 * file, then returns two digests: one over the document bytes and one over the CMS signed
 * attributes, which the caller signs externally. InsertSignature takes that temp PDF, the document
 * digest and the external signature, builds the CMS container and writes it as hex into the space
 * reserved by the first pass. The fields hashAlgoName and HashAlgo carry the chosen algorithm
 * between calls and are always set together.
 */
using iTextSharp.text;
using iTextSharp.text.io;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Core.SignServer.Common;
using Core.SignServer.Exceptions;
using Core.SignServer.Util;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Core.SignServer.LibPdf
{
    /// <summary>
    /// Implement sign pdf
    /// </summary>
    public class PdfSignature
    {
        /// <summary>
        /// Tinh toan thuat toan hash
        /// </summary>
        /// <param name="cert">cert</param>
        public void UpdateAlgoByCert(X509Certificate2 cert)
        {
            try
            {
                // The friendly name is matched on digits, e.g. "sha256RSA" gives SHA256; a name
                // with none of 256, 512 or 384 falls to SHA1, and a null name leaves both fields
                // unchanged.
                var algo = cert.SignatureAlgorithm.FriendlyName;
                if (algo != null)
                {
                    if (algo.Contains("256"))
                    {
                        hashAlgoName = "SHA256";
                        HashAlgo = new SHA256Managed();
                    }
                    else if (algo.Contains("512"))
                    {
                        hashAlgoName = "SHA512";
                        HashAlgo = new SHA512Managed();
                    }
                    else if (algo.Contains("384"))
                    {
                        hashAlgoName = "SHA384";
                        HashAlgo = new SHA384Managed();
                    }
                    else
                    {
                        hashAlgoName = "SHA1";
                        HashAlgo = new SHA1Managed();
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Algorithm name in the form iText expects; it must agree with HashAlgo because one names
        /// the digest iText computes and the other computes the final hash.
        /// </summary>
        private string hashAlgoName;
        /// <summary>
        /// Fixed to "RSA" in the constructor and passed as the encryption algorithm when the
        /// external signature is attached.
        /// </summary>
        private readonly string encAlgoName;

        /// <summary>
        /// .NET hash instance used for the signed-attributes digest; null until the constructor,
        /// UpdateAlgoByCert or HashAlgorithm sets it.
        /// </summary>
        private HashAlgorithm HashAlgo { get; set; }

        /// <summary>
        /// Initialise sig
        /// </summary>
        /// <param name="hashAlgorithm">thuat toan</param>
        public PdfSignature(string hashAlgorithm = null)
        {
            encAlgoName = "RSA";

            // With no name given, CreateHash later derives the algorithm from the certificate
            // instead.
            if (!string.IsNullOrEmpty(hashAlgorithm)) HashAlgorithm(hashAlgorithm);
        }

        private void HashAlgorithm(string hashAlg)
        {
            // Lowercasing does not affect the digit checks below, so "SHA-384" and "sha384" both
            // select SHA384.
            hashAlg = hashAlg?.ToLower();

            if (hashAlg != null)
            {
                if (hashAlg.Contains("256"))
                {
                    hashAlgoName = "SHA256";
                    HashAlgo = new SHA256Managed();
                }
                else if (hashAlg.Contains("512"))
                {
                    hashAlgoName = "SHA512";
                    HashAlgo = new SHA512Managed();
                }
                else if (hashAlg.Contains("384"))
                {
                    hashAlgoName = "SHA384";
                    HashAlgo = new SHA384Managed();
                }
                else
                {
                    hashAlgoName = "SHA1";
                    HashAlgo = new SHA1Managed();
                }
            }

            // Writes the chosen name to a text file in the current working directory, overwriting
            // it on every call.
            System.IO.File.WriteAllText("toamp.txt", hashAlgoName);
        }

        /// <summary>
        /// Create hash
        /// </summary>
        /// <param name="sourceContent">pdf document need to sign</param>
        /// <param name="tempFile">temp file</param>
        /// <param name="fieldName">sign field name</param>
        /// <param name="cert">cert</param>
        /// <param name="sigInfo">signature information</param>
        /// <param name="signDate">signing date</param>
        /// <param name="companyName">company name want to sign</param>
        /// <param name="hashAlgorithmName">hash algorithm useda</param>
        /// <exception cref="System.ArgumentException"></exception>
	    /// <exception cref="System.Exception"></exception>
        /// <exception cref="iTextSharp.text.DocumentException"></exception>
        /// <exception cref="System.IO.IOException"></exception>
        /// <returns>ket qua hash</returns>
        public Dictionary<string, byte[]> CreateHash(byte[] sourceContent, string tempFile, string fieldName, X509Certificate2 cert, SignatureInfo sigInfo, DateTime signDate, string companyName, out string hashAlgorithmName)
        {
            // A constructor-chosen algorithm takes precedence; only when none was set is it read
            // from the certificate. With a null cert that lookup fails inside its own catch, and
            // the null check below raises the error.
            if (HashAlgo == null)
                UpdateAlgoByCert(cert);

            // Set before the argument checks, so the out value reflects the algorithm even if
            // validation then throws.
            hashAlgorithmName = hashAlgoName;

            if (sourceContent == null) throw new Exception("Source content is null");
            if (string.IsNullOrEmpty(tempFile)) throw new Exception("Path to temp file is required for signing. Can be any new writable file path.");
            if (string.IsNullOrEmpty(fieldName)) throw new Exception("Signature name is required");
            if (cert == null) throw new Exception("This is not a valid certificate.");

            //1. empty signature
            if (sigInfo == null) sigInfo = new SignatureInfo();
            // Must run first: GetHashToSign reads back the file this writes at tempFile and needs
            // the field it creates.
            EmptySignature(sourceContent, tempFile, fieldName, cert, sigInfo, signDate, companyName);

            //2. calc hash
            return GetHashToSign(tempFile, fieldName, new List<X509Certificate2> { cert }, signDate);
        }

        /// <summary>
        /// Writes the incremental-update PDF with the visible field, text, border and image, and
        /// leaves a zero-filled gap for the signature.
        /// </summary>
        private void EmptySignature(byte[] content, string tempPath, string fieldName, X509Certificate2 cert, SignatureInfo sigInfo, DateTime signDate, string companyName)
        {
            var reader = new PdfReader(content);
            FileStream tempStream = null;
            PdfStamper stamper = null;

            try
            {
                // If the temp file cannot be created, the reader is closed before rethrowing; each
                // later failure point likewise closes what is already open.
                tempStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
            }
            catch (Exception e)
            {
                reader.Close();

                throw e;
            }

            try
            {
                // Append mode adds the signature as an incremental update so earlier revisions and
                // signatures stay byte-identical; '\0' keeps the PDF version.
                stamper = PdfStamper.CreateSignature(reader, tempStream, '\0', null, true);
            }
            catch (Exception e)
            {
                reader.Close();
                tempStream.Close();

                throw e;
            }

            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            appearance.SignDate = signDate;
            appearance.Reason = sigInfo.reason;
            appearance.Contact = sigInfo.contact;
            appearance.Location = sigInfo.location;
            try
            {
                // The box is built from origin plus size, e.g. x=10, y=20, width=150, height=50
                // gives corners (10,20) and (160,70). An ArgumentException here, such as a field
                // name already in use, is rethrown as DuplicateSignatureException.
                appearance.SetVisibleSignature(new Rectangle(sigInfo.visibleX, sigInfo.visibleY, sigInfo.visibleX + sigInfo.visibleWidth, sigInfo.visibleY + sigInfo.visibleHeight), sigInfo.pageNum, fieldName);
            }
            catch (System.ArgumentException e)
            {
                reader.Close();
                tempStream.Close();

                throw new DuplicateSignatureException(e);
            }

            var certParser = new X509CertificateParser();
            var certificate = certParser.ReadCertificate(cert.RawData);

            // Loads Arial from the system fonts folder with IDENTITY_H so any Unicode characters
            // in labels and names can be shown; the font is not embedded.
            var fontpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "Arial.ttf");
            BaseFont bf = BaseFont.CreateFont(fontpath, BaseFont.IDENTITY_H, false);

            var smallFont = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.NORMAL, BaseColor.RED);
            var basicFont = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.NORMAL, BaseColor.BLACK);

            PdfTemplate layer2 = appearance.GetLayer(2);

            //1. nếu là người dùng
            string text;
            // Only an empty string selects the certificate CN; a null companyName takes the else
            // branch and leaves nothing after the signer label.
            if (companyName == "")
            {
                // The two leading newlines push this text below the phrase drawn first in the same
                // box, so they do not overlap.
                text = Environment.NewLine + Environment.NewLine + sigInfo.signerLabel + ": " + CertificateInfo.GetSubjectFields(certificate).GetField("CN") + Environment.NewLine +
                    string.Format("{0}: {1}", sigInfo.signDateLabel, signDate);
            }
            else
            {
                text = Environment.NewLine + Environment.NewLine + sigInfo.signerLabel + ": " + companyName + Environment.NewLine +
                    string.Format("{0}: {1}", sigInfo.signDateLabel, signDate);

            }

            float fontSize = 0f;
            float padding = 5f;
            // Insets the box, e.g. a 200x60 field gives (5,4) to (195,55), a 190x51 area.
            Rectangle fittingRectangle = new iTextSharp.text.Rectangle(padding, 4, appearance.Rect.Width - padding, appearance.Rect.Height - padding);
            if (fontSize <= 0f)
            {
                var realFontSize = new iTextSharp.text.Rectangle(fittingRectangle.Width, fittingRectangle.Height);
                // fontSize starts at 0, so this always runs; FitText returns the largest size up
                // to 10 at which the text fits the inset area.
                fontSize = ColumnText.FitText(smallFont, text, realFontSize, 10f, appearance.RunDirection);
            }

            ColumnText columnText = new ColumnText(layer2)
            {
                RunDirection = appearance.RunDirection,
            };
            // Both columns use the same rectangle and the fitted size as leading; each starts at
            // the top, which is why the second text begins with blank lines.
            columnText.SetSimpleColumn(new iTextSharp.text.Phrase("Example Company", basicFont), fittingRectangle.Left,
                fittingRectangle.Bottom, fittingRectangle.Right, fittingRectangle.Top, fontSize, 0);

            columnText.Go();

            ColumnText columnText2 = new ColumnText(layer2)
            {
                RunDirection = appearance.RunDirection,
            };
            columnText2.SetSimpleColumn(new iTextSharp.text.Phrase(text, smallFont), fittingRectangle.Left,
                fittingRectangle.Bottom, fittingRectangle.Right, fittingRectangle.Top, fontSize, 0);

            columnText2.Go();

            var apResources = appearance.GetAppearance();
            var state1 = appearance.Rect;

            // Layer 2 again, the same layer the text went to, so the border and image are drawn
            // over it.
            iTextSharp.text.pdf.PdfTemplate layer = appearance.GetLayer(2);


            // A 1-point red border along the field rectangle, stroked before the opacity state is
            // set so only the image drawn after it is 60% opaque.
            layer.SetRGBColorStroke(255, 0, 0);
            layer.SetLineWidth(1f);
            layer.Rectangle(state1.Left, state1.Bottom,state1.Width, state1.Height);
            layer.Stroke();
            var state = new PdfGState()
            {
                FillOpacity = 0.6f,
            };
            layer.SetGState(state);
            iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(Convert.FromBase64String("/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCAAIAAgDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD3+iiigD//2Q=="));

            // Scales the embedded image to fit 50x35 and places it at (2,30) in the layer.
            img.ScaleToFit(50, 35);
            img.SetAbsolutePosition(2, 30);
            layer.AddImage(img);

            // The blank container sets the filter and subfilter for a detached PKCS#7 signature;
            // SignExternalContainer reserves 8192 bytes, shown as 16384 hex digits plus the angle
            // brackets, and writes and closes the PDF to tempStream.
            var external = new com.itextpdf.text.pdf.security.ExternalBlankSignatureContainer(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED);
            MakeSignature.SignExternalContainer(appearance, external, 8192);

            try
            {
                reader.Close();
                tempStream.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns plainHash, the digest of every byte outside the signature gap, and hash, the
        /// digest of the signed attributes built from it; the caller signs hash.
        /// </summary>
        private Dictionary<string, byte[]> GetHashToSign(string tempPath, string fieldName, IList<X509Certificate2> chain, DateTime signDate)
        {

            var reader = new PdfReader(tempPath);
            AcroFields fields = reader.AcroFields;

            PdfDictionary pdfDictionary = fields.GetSignatureDictionary(fieldName);

            if (pdfDictionary == null)
            {
                throw new Exception("Couldn't retrieve signature of field: \"" + fieldName + "\". May required to empty signature first");
            }

            PdfArray br = pdfDictionary.GetAsArray(PdfName.BYTERANGE);
            long[] range = br.AsLongArray();

            // Only four entries starting at offset 0 are accepted: the parts before and after the
            // signature contents.
            if (!(br.Size == 4 && range[0] == 0))
            {
                throw new Exception("Field must cover the entire document for signing.");
            }

            // Certificates that parse to null are skipped rather than failing the call.
            IList<X509Certificate> certParsers = new List<X509Certificate>();
            var s = new X509CertificateParser();
            foreach (var c in chain)
            {
                X509Certificate cert = s.ReadCertificate(c.RawData);
                if (cert != null)
                    certParsers.Add(cert);
            }

            RandomAccessSourceFactory factory = new RandomAccessSourceFactory();
            IRandomAccessSource source = reader.SafeFile.CreateSourceView();
            // The ranged stream reads just the two byte ranges, skipping the reserved contents.
            Stream rg = new RASInputStream(factory.CreateRanged(source, range));

            // No private key is given, since only the attribute bytes are needed here.
            var externalSignature = new PdfPKCS7(
                null,
                certParsers,
                hashAlgoName,
                false);

            byte[] hash = DigestAlgorithms.Digest(rg, hashAlgoName);

            // These attribute bytes depend on signDate, so InsertSignature must receive the same
            // date and this plainHash to rebuild identical attributes.
            byte[] asbytewithparams = externalSignature.getAuthenticatedAttributeBytes(hash, signDate, null, null, CryptoStandard.CMS);

            // HashAlgo must match hashAlgoName, or the signed digest will not match the algorithm
            // named in the CMS.
            var hashToSign = HashAlgo.ComputeHash(asbytewithparams);

            reader.Close();

            var res = new Dictionary<string, byte[]>();

            res.Add("plainHash", hash);
            res.Add("hash", hashToSign);

            return res;
        }

        /// <summary>
        /// Insert signature to pdf file
        /// </summary>
        /// <param name="tempContent">pdf content after generate empty signature (hash calculate)</param>
        /// <param name="hash">hash of pdf content</param>
        /// <param name="signature">pdf signature value</param>
        /// <param name="chain">cert chain</param>
        /// <param name="signDate">sign date</param>
        /// <param name="fieldName">signature name appearance field</param>
        /// <exception cref="System.Exception"></exception>
        /// <exception cref="iTextSharp.text.DocumentException"></exception>
        /// <exception cref="System.IO.IOException"></exception>
        /// <returns>signature common </returns>
        public PDFSignedFile InsertSignature(byte[] tempContent, byte[] hash, byte[] signature, IList<X509Certificate2> chain, DateTime signDate, string fieldName)
        {
            try
            {
                var reader = new PdfReader(tempContent);
                // Infers the algorithm from the digest length and replaces any earlier choice,
                // e.g. a 32-byte hash selects SHA256 whatever the constructor was given.
                var hashAlg = GetHashAlgorithmName(hash);
                HashAlgorithm(hashAlg);

                AcroFields fields = reader.AcroFields;
                PdfDictionary pdfDictionary = fields.GetSignatureDictionary(fieldName);

                if (pdfDictionary == null) throw new Exception("Couldn't retrieve signature of field: \"" + fieldName + "\". May required to empty signature first");

                // Checks that the field's byte range covers the whole file; the array check below
                // also requires the four-entry shape that the offset arithmetic relies on.
                if (!fields.SignatureCoversWholeDocument(fieldName)) throw new Exception("Field must cover the entire document for signing.");

                PdfArray br = pdfDictionary.GetAsArray(PdfName.BYTERANGE);
                long[] range = br.AsLongArray();

                if (br.Size != 4 || range[0] != 0) throw new DocumentException("Field must cover the entire document for signing.");

                IList<X509Certificate> certParsers = new List<X509Certificate>();
                var s = new X509CertificateParser();
                foreach (var c in chain)
                {
                    X509Certificate cert = s.ReadCertificate(c.RawData);
                    if (cert != null)
                        certParsers.Add(cert);
                }

                IRandomAccessSource source = reader.SafeFile.CreateSourceView();
                var externalSignature = new PdfPKCS7(
                    null,
                    certParsers,
                    hashAlgoName,
                    false);

                externalSignature.SetExternalDigest(
                    signature,
                    null,
                    encAlgoName);

                // Builds the CMS from the document digest and signDate with no timestamp, OCSP or
                // CRL data, recreating the attributes that were signed externally.
                byte[] encodedSig = externalSignature.GetEncodedPKCS7(
                    hash,
                    signDate,
                    null,
                    null,
                    null,
                    CryptoStandard.CMS);


                // The gap between range[1] and range[2] holds '<', the hex digits and '>'. E.g.
                // range [0, 1000, 17386, 500] gives 17386-1000-2 = 16384 hex digits, which is 8192
                // bytes.
                int lengthContent = (int)(range[2] - range[1]) - 2;
                if ((lengthContent & 1) != 0)
                {
                    throw new DocumentException("Not an even number of bytes in a hex string.");
                }
                lengthContent /= 2;

                // The encoded container must fit in the space reserved by EmptySignature.
                if (lengthContent < encodedSig.Length)
                {
                    throw new DocumentException("Not enough space.");
                }

                MemoryStream fout = new MemoryStream();

                // Copies range[1]+1 bytes, the first part plus the opening '<'.
                StreamUtil.CopyBytes(source, 0, range[1] + 1, fout);

                ByteBuffer bb = new ByteBuffer(lengthContent * 2);

                foreach (var ss in encodedSig)
                    bb.AppendHex(ss);

                // Fills the rest with '0' characters so the file length stays unchanged; a
                // 3000-byte container in 8192 bytes of space gives 6000 hex digits and 10384
                // zeros.
                int t = (lengthContent - encodedSig.Length) * 2;
                for (int i = 0; i < t; ++i)
                    bb.Append((byte)48);

                bb.WriteTo(fout);

                // Starts at the closing '>' and copies it plus the whole second part.
                StreamUtil.CopyBytes(source, range[2] - 1, range[3] + 1, fout);

                fout.Close();
                bb.Close();
                reader.Close();

                // ToArray still returns the buffered bytes after the MemoryStream is closed.
                return new PDFSignedFile { Content = fout.ToArray() };

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Maps digest length in bytes to an algorithm name; any unlisted length, such as 28, falls
        /// back to SHA1.
        /// </summary>
        private string GetHashAlgorithmName(byte[] hash)
        {
            var len = hash.Length;

            switch (len)
            {
                case 20:
                    return "SHA1";
                case 32:
                    return "SHA256";
                case 48:
                    return "SHA384";
                case 64:
                    return "SHA512";
                default:
                    return "SHA1";
            }
        }
    }
}
