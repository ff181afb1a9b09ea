// Stand-in for iTextSharp 5: only the members this project calls, under the names it uses.
// Each one hands the work on to the served package iTextSharp.LGPLv2.Core (extern alias lgpl).
extern alias lgpl;
using System;
using System.Collections.Generic;
using System.IO;
using L = lgpl::iTextSharp.text;
using LP = lgpl::iTextSharp.text.pdf;
using LS = lgpl::iTextSharp.text.pdf.security;
using BcX509 = Org.BouncyCastle.X509.X509Certificate;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly L.Rectangle Inner;
        internal Rectangle(L.Rectangle inner) { Inner = inner; }
        public Rectangle(float llx, float lly, float urx, float ury) : this(new L.Rectangle(llx, lly, urx, ury)) { }
        public Rectangle(float urx, float ury) : this(new L.Rectangle(urx, ury)) { }
        public float Width => Inner.Width;
        public float Height => Inner.Height;
        public float Left => Inner.Left;
        public float Bottom => Inner.Bottom;
        public float Right => Inner.Right;
        public float Top => Inner.Top;
    }

    public class BaseColor
    {
        internal readonly L.BaseColor Inner;
        private BaseColor(L.BaseColor inner) { Inner = inner; }
        public static readonly BaseColor RED = new BaseColor(L.BaseColor.Red);
        public static readonly BaseColor BLACK = new BaseColor(L.BaseColor.Black);
    }

    public class Font
    {
        public const int NORMAL = L.Font.NORMAL;
        internal readonly L.Font Inner;
        public Font(pdf.BaseFont bf, float size, int style, BaseColor color) { Inner = new L.Font(bf.Inner, size, style, color.Inner); }
    }

    public class Phrase
    {
        internal readonly L.Phrase Inner;
        public Phrase(string text, Font font) { Inner = new L.Phrase(text, font.Inner); }
    }

    public class Image
    {
        internal readonly L.Image Inner;
        private Image(L.Image inner) { Inner = inner; }
        public static Image GetInstance(byte[] imgb) => new Image(L.Image.GetInstance(imgb));
        public void ScaleToFit(float fitWidth, float fitHeight) => Inner.ScaleToFit(fitWidth, fitHeight);
        public void SetAbsolutePosition(float absoluteX, float absoluteY) => Inner.SetAbsolutePosition(absoluteX, absoluteY);
    }

    public class DocumentException : Exception
    {
        public DocumentException(string message) : base(message) { }
    }
}

namespace iTextSharp.text.io
{
    /// <summary>Bytes read by position.</summary>
    public interface IRandomAccessSource
    {
        long Length { get; }
        int Get(long position, byte[] bytes, int off, int len);
    }

    internal class ArraySource : IRandomAccessSource
    {
        private readonly byte[] data;
        public ArraySource(byte[] data) { this.data = data; }
        public long Length => data.Length;
        public int Get(long position, byte[] bytes, int off, int len)
        {
            if (position >= data.Length) return -1;
            int n = (int)Math.Min(len, data.Length - position);
            Array.Copy(data, position, bytes, off, n);
            return n;
        }
    }

    /// <summary>The ranges (offset, length pairs) of a source read as one run of bytes.</summary>
    internal class RangedSource : IRandomAccessSource
    {
        private readonly IRandomAccessSource source;
        private readonly long[] ranges;
        public RangedSource(IRandomAccessSource source, long[] ranges) { this.source = source; this.ranges = ranges; }
        public long Length { get { long n = 0; for (int i = 1; i < ranges.Length; i += 2) n += ranges[i]; return n; } }
        /// <summary>
        /// One call here never reads past the end of the range that holds position, so it can
        /// return fewer bytes than asked even when later ranges follow; iTextSharp 5's grouped
        /// source keeps reading into the next range to fill len. Readers that loop until 0, such as
        /// RASInputStream and StreamUtil.CopyBytes, still see the whole run.
        /// </summary>
        public int Get(long position, byte[] bytes, int off, int len)
        {
            for (int i = 0; i < ranges.Length; i += 2)
            {
                if (position < ranges[i + 1])
                    return source.Get(ranges[i] + position, bytes, off, (int)Math.Min(len, ranges[i + 1] - position));
                position -= ranges[i + 1];
            }
            return -1;
        }
    }

    public class RandomAccessSourceFactory
    {
        public IRandomAccessSource CreateRanged(IRandomAccessSource source, long[] ranges) => new RangedSource(source, ranges);
    }

    public class RASInputStream : Stream
    {
        private readonly IRandomAccessSource source;
        private long position;
        public RASInputStream(IRandomAccessSource source) { this.source = source; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = source.Get(position, buffer, offset, count);
            if (n <= 0) return 0;
            position += n;
            return n;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => source.Length;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    public static class StreamUtil
    {
        public static void CopyBytes(IRandomAccessSource source, long start, long length, Stream outs)
        {
            byte[] buf = new byte[8192];
            while (length > 0)
            {
                int n = source.Get(start, buf, 0, (int)Math.Min(buf.Length, length));
                if (n <= 0) throw new EndOfStreamException();
                outs.Write(buf, 0, n);
                start += n;
                length -= n;
            }
        }
    }
}

namespace iTextSharp.text.pdf
{
    using iTextSharp.text.io;

    public class PdfName
    {
        internal readonly LP.PdfName Inner;
        private PdfName(LP.PdfName inner) { Inner = inner; }
        public static readonly PdfName ADOBE_PPKLITE = new PdfName(LP.PdfName.AdobePpklite);
        public static readonly PdfName ADBE_PKCS7_DETACHED = new PdfName(LP.PdfName.AdbePkcs7Detached);
        public static readonly PdfName BYTERANGE = new PdfName(LP.PdfName.Byterange);
    }

    public class PdfArray
    {
        private readonly LP.PdfArray inner;
        internal PdfArray(LP.PdfArray inner) { this.inner = inner; }
        public int Size => inner.Size;
        public long[] AsLongArray()
        {
            var values = new long[inner.Size];
            for (int i = 0; i < values.Length; i++) values[i] = inner.GetAsNumber(i).LongValue;
            return values;
        }
    }

    public class PdfDictionary
    {
        private readonly LP.PdfDictionary inner;
        internal PdfDictionary(LP.PdfDictionary inner) { this.inner = inner; }
        public PdfArray GetAsArray(PdfName key)
        {
            var array = inner.GetAsArray(key.Inner);
            return array == null ? null : new PdfArray(array);
        }
    }

    public class AcroFields
    {
        private readonly LP.AcroFields inner;
        internal AcroFields(LP.AcroFields inner) { this.inner = inner; }
        public PdfDictionary GetSignatureDictionary(string name)
        {
            var dictionary = inner.GetSignatureDictionary(name);
            return dictionary == null ? null : new PdfDictionary(dictionary);
        }
        public bool SignatureCoversWholeDocument(string name) => inner.SignatureCoversWholeDocument(name);
    }

    /// <summary>The bytes of the file a reader was opened on.</summary>
    public class RandomAccessFileOrArray
    {
        private readonly byte[] data;
        internal RandomAccessFileOrArray(byte[] data) { this.data = data; }
        public IRandomAccessSource CreateSourceView() => new ArraySource(data);
    }

    public class PdfReader
    {
        internal readonly LP.PdfReader Inner;
        private readonly byte[] content;
        public PdfReader(byte[] pdfIn) { content = pdfIn; Inner = new LP.PdfReader(pdfIn); }
        public PdfReader(string filename) : this(File.ReadAllBytes(filename)) { }
        public int NumberOfPages => Inner.NumberOfPages;
        public AcroFields AcroFields => new AcroFields(Inner.AcroFields);
        public RandomAccessFileOrArray SafeFile => new RandomAccessFileOrArray(content);
        public void Close() => Inner.Close();
    }

    public class PdfStamper
    {
        private readonly LP.PdfStamper inner;
        private PdfStamper(LP.PdfStamper inner) { this.inner = inner; }
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
            => new PdfStamper(LP.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append));
        public PdfSignatureAppearance SignatureAppearance => new PdfSignatureAppearance(inner.SignatureAppearance);
    }

    public class PdfSignatureAppearance
    {
        internal readonly LP.PdfSignatureAppearance Inner;
        /// <summary>As in iTextSharp 5, the appearance draws only layers n0 and n2 (Acro6Layers is on).</summary>
        internal PdfSignatureAppearance(LP.PdfSignatureAppearance inner) { Inner = inner; Inner.Acro6Layers = true; }
        public DateTime SignDate { get => Inner.SignDate; set => Inner.SignDate = value; }
        public string Reason { get => Inner.Reason; set => Inner.Reason = value; }
        public string Contact { get => Inner.Contact; set => Inner.Contact = value; }
        public string Location { get => Inner.Location; set => Inner.Location = value; }
        public int RunDirection { get => Inner.RunDirection; set => Inner.RunDirection = value; }
        public Rectangle Rect => new Rectangle(Inner.Rect);
        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName) => Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        public PdfTemplate GetLayer(int layer) => new PdfTemplate(Inner.GetLayer(layer));
        public PdfTemplate GetAppearance() => new PdfTemplate(Inner.GetAppearance());
    }

    public class PdfTemplate
    {
        internal readonly LP.PdfTemplate Inner;
        internal PdfTemplate(LP.PdfTemplate inner) { Inner = inner; }
        public void SetRGBColorStroke(int red, int green, int blue) => Inner.SetRgbColorStroke(red, green, blue);
        public void SetLineWidth(float w) => Inner.SetLineWidth(w);
        public void Rectangle(float x, float y, float w, float h) => Inner.Rectangle(x, y, w, h);
        public void Stroke() => Inner.Stroke();
        public void SetGState(PdfGState gstate) => Inner.SetGState(gstate.Inner);
        public void AddImage(Image image) => Inner.AddImage(image.Inner);
    }

    public class PdfGState
    {
        internal readonly LP.PdfGState Inner = new LP.PdfGState();
        public float FillOpacity { set => Inner.FillOpacity = value; }
    }

    public class BaseFont
    {
        public const string IDENTITY_H = LP.BaseFont.IDENTITY_H;
        internal readonly LP.BaseFont Inner;
        private BaseFont(LP.BaseFont inner) { Inner = inner; }
        public static BaseFont CreateFont(string name, string encoding, bool embedded) => new BaseFont(LP.BaseFont.CreateFont(name, encoding, embedded));
    }

    public class ColumnText
    {
        private readonly LP.ColumnText inner;
        public ColumnText(PdfTemplate canvas) { inner = new LP.ColumnText(canvas.Inner); }
        public int RunDirection { get => inner.RunDirection; set => inner.RunDirection = value; }
        public void SetSimpleColumn(Phrase phrase, float llx, float lly, float urx, float ury, float leading, int alignment)
            => inner.SetSimpleColumn(phrase.Inner, llx, lly, urx, ury, leading, alignment);
        public int Go() => inner.Go();
        public static float FitText(Font font, string text, Rectangle rect, float maxFontSize, int runDirection)
            => LP.PdfSignatureAppearance.FitText(font.Inner, text, rect.Inner, maxFontSize, runDirection);
    }

    public class ByteBuffer
    {
        private readonly LP.ByteBuffer inner;
        public ByteBuffer(int size) { inner = new LP.ByteBuffer(size); }
        public ByteBuffer AppendHex(byte b) { inner.AppendHex(b); return this; }
        public ByteBuffer Append(byte b) { inner.Append(b); return this; }
        public void WriteTo(Stream str) => inner.WriteTo(str);
        public void Close() => inner.Reset();
    }
}

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard { CMS, CADES }

    public static class MakeSignature
    {
        /// <summary>Reserves the /Contents hole of estimatedSize bytes and writes the prepared PDF.</summary>
        public static void SignExternalContainer(PdfSignatureAppearance sap, com.itextpdf.text.pdf.security.ExternalBlankSignatureContainer externalSignatureContainer, int estimatedSize)
            => LS.MakeSignature.SignExternalContainer(sap.Inner, externalSignatureContainer.Inner, estimatedSize);
    }

    public static class DigestAlgorithms
    {
        public static byte[] Digest(Stream data, string hashAlgorithm) => LS.DigestAlgorithms.Digest(data, hashAlgorithm);
    }

    public class CertificateInfo
    {
        public class X509Name
        {
            private readonly LP.PdfPkcs7.X509Name inner;
            internal X509Name(LP.PdfPkcs7.X509Name inner) { this.inner = inner; }
            public string GetField(string name) => inner.GetField(name);
        }
        public static X509Name GetSubjectFields(BcX509 cert) => new X509Name(LP.PdfPkcs7.GetSubjectFields(cert));
    }

    public class PdfPKCS7
    {
        private readonly LP.PdfPkcs7 inner;
        public PdfPKCS7(object privKey, ICollection<BcX509> certChain, string hashAlgorithm, bool hasRSAdata)
        {
            // privKey is dropped here, so this object never signs by itself and the signature must
            // come through SetExternalDigest; in iTextSharp 5 a non-null privKey is used to sign
            // the authenticated attributes.
            inner = new LP.PdfPkcs7(certChain, hashAlgorithm, hasRSAdata);
        }
        /// <summary>
        /// crlBytes and sigtype are ignored here: no revocation data goes into the signed
        /// attributes, and CADES adds no signing-certificate attribute, unlike iTextSharp 5, which
        /// adds both.
        /// </summary>
        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, DateTime signingTime, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
            => LP.PdfPkcs7.GetAuthenticatedAttributeBytes(secondDigest, signingTime, ocsp);
        public void SetExternalDigest(byte[] digest, byte[] RSAdata, string digestEncryptionAlgorithm)
            => inner.SetExternalDigest(digest, RSAdata, digestEncryptionAlgorithm);
        /// <summary>
        /// tsaClient, crlBytes and sigtype are ignored here, so the container never gets a
        /// timestamp token or CRLs; iTextSharp 5 adds a timestamp from a non-null tsaClient as an
        /// unsigned attribute.
        /// </summary>
        public byte[] GetEncodedPKCS7(byte[] secondDigest, DateTime signingTime, object tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
            => inner.GetEncodedPkcs7(secondDigest, signingTime, null, ocsp);
    }
}

namespace com.itextpdf.text.pdf.security
{
    using iTextSharp.text.pdf;

    /// <summary>Sets the filter and sub-filter and leaves the /Contents hole blank.</summary>
    public class ExternalBlankSignatureContainer
    {
        private class Blank : LS.IExternalSignatureContainer
        {
            private readonly LP.PdfName filter;
            private readonly LP.PdfName subFilter;
            public Blank(LP.PdfName filter, LP.PdfName subFilter) { this.filter = filter; this.subFilter = subFilter; }
            public void ModifySigningDictionary(LP.PdfDictionary signDic)
            {
                signDic.Put(LP.PdfName.Filter, filter);
                signDic.Put(LP.PdfName.Subfilter, subFilter);
            }
            public byte[] Sign(Stream data) => new byte[0];
        }

        internal readonly LS.IExternalSignatureContainer Inner;
        public ExternalBlankSignatureContainer(PdfName filter, PdfName subFilter) { Inner = new Blank(filter.Inner, subFilter.Inner); }
    }
}
