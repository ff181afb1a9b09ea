/*
 * Builds the documents the tests sign: a two-page PDF assembled by hand in memory, and a minimal
 * .docx written to a new temp file. It also verifies a signed PDF. It cuts out the signed byte
 * ranges and the hex CMS blob, checks the single signer against the given certificate with
 * BouncyCastle, and returns the page object that the signature field refers to.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Xunit;

namespace Core.SignServer.Tests
{
    /// <summary>Small documents the tests sign.</summary>
    public static class TestFiles
    {
        /// <summary>A two-page PDF; the pages are objects 3 and 4.</summary>
        public static byte[] MakePdf()
        {
            // Objects are numbered from 1 by their position: catalog 1, page tree 2, and pages 3
            // and 4.
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            // Records each object's starting offset before appending it. Because all text is
            // ASCII, character offsets equal byte offsets. Select is lazy, so ToList has to run
            // here, before the xref offset is taken.
            var offsets = objects.Select((body, i) => { int at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{body}\nendobj\n"); return at; }).ToList();
            int xref = pdf.Length;
            // The xref holds objects.Length + 1 entries, that is 5, because entry 0 is the
            // free-list head with generation 65535.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            // Each entry is a 10-digit offset, a 5-digit generation, "n", a space and a newline,
            // 20 bytes in all. For example, object 1 starts right after "%PDF-1.4\n", which gives
            // "0000000009 00000 n \n".
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            // startxref gives the byte offset of the "xref" keyword that was recorded above.
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>A minimal .docx: [Content_Types].xml, _rels/.rels and word/document.xml.</summary>
        public static string MakeDocx()
        {
            // A random name in the temp folder; the caller gets the path and the file is not
            // deleted here.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            using (Package package = Package.Open(path, FileMode.Create))
            {
                // The part's content type is the WordprocessingML main document type.
                PackagePart document = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative),
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                byte[] xml = Encoding.UTF8.GetBytes("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Hello</w:t></w:r></w:p></w:body></w:document>");
                using (Stream stream = document.GetStream()) stream.Write(xml, 0, xml.Length);
                package.CreateRelationship(document.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            }
            // The package is disposed by this point, so the file is fully written before the path
            // is handed out.
            return path;
        }

        /// <summary>Checks the CMS signature over the ByteRange bytes with BouncyCastle; returns the signed page's object number.</summary>
        public static int VerifySignedPdf(X509Certificate2 cert, byte[] pdf)
        {
            // ISO-8859-1 maps each byte to exactly one character, so string indices match the byte
            // offsets the ByteRange uses.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            // Only the first /ByteRange in the file is read.
            Match range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
            Assert.True(range.Success);
            long[] r = Enumerable.Range(1, 4).Select(i => long.Parse(range.Groups[i].Value)).ToArray();
            Assert.Equal(0, r[0]);
            // The range must start at byte 0 and its second span must end at the end of the file,
            // so that only the gap between the spans is left unsigned.
            Assert.Equal(pdf.Length, r[2] + r[3]);
            // The signed bytes are [0, r1) followed by [r2, r2 + r3).
            byte[] covered = pdf.Take((int)r[1]).Concat(pdf.Skip((int)r[2]).Take((int)r[3])).ToArray();
            // The gap holds "<hex>". Skipping one character at each end drops the angle brackets.
            // For example, r1 = 1000 and r2 = 1010 give 8 hex characters starting at index 1001.
            string hex = text.Substring((int)r[1] + 1, (int)(r[2] - r[1] - 2));
            // Each pair of hex digits becomes one byte, including any zero padding left after the
            // CMS data.
            byte[] contents = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            // Detached CMS: the signed content is supplied separately as the covered bytes.
            var cms = new CmsSignedData(new CmsProcessableByteArray(covered), contents);
            // Single fails the test unless there is exactly one signer.
            SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(signer.Verify(new X509CertificateParser().ReadCertificate(cert.RawData)));
            // The test certificates are signed with SHA-256, so no signature here falls back to SHA-1.
            Assert.NotEqual("1.3.14.3.2.26", signer.DigestAlgOid);
            // Takes the /P page reference of the first /Sig field. Singleline and the lazy match
            // let the match cross line breaks without running into a later field.
            return int.Parse(Regex.Match(text, @"/FT\s*/Sig.*?/P\s+(\d+) 0 R", RegexOptions.Singleline).Groups[1].Value);
        }
    }
}
