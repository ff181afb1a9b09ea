/*
 * Builds self-signed RSA certificates with BouncyCastle and returns them as X509Certificate2
 * objects that carry an exportable private key. To do this it round-trips them through an
 * in-memory PKCS#12 file protected with the password "test". Callers choose the validity window
 * and the signature algorithm. The overload without parameters gives a certificate valid from
 * yesterday for one year, signed with SHA256WithRSA.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Core.SignServer.Tests
{
    /// <summary>Self-signed RSA test certificates with their private keys.</summary>
    public static class TestCertificates
    {
        public static X509Certificate2 Create(DateTime notBefore, DateTime notAfter, string signatureAlgorithm = "SHA256WithRSA")
        {
            var generator = new RsaKeyPairGenerator();
            // The key size is 2048 bits, and the bit-length bounds in the loop below are set for
            // that size.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys;
            RsaPrivateCrtKeyParameters key;
            // Mono finds no private key when a private parameter is shorter than its full length.
            do
            {
                keys = generator.GenerateKeyPair();
                key = (RsaPrivateCrtKeyParameters)keys.Private;
            }
            while (key.Exponent.BitLength <= 2040 || key.DP.BitLength <= 1016 || key.DQ.BitLength <= 1016 || key.QInv.BitLength <= 1016);
            var builder = new X509V3CertificateGenerator();
            var name = new X509Name("CN=Test Signer");
            // The serial number comes from the current clock ticks.
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            builder.SetIssuerDN(name);
            // Issuer and subject are the same name, so the certificate is self-signed.
            builder.SetSubjectDN(name);
            builder.SetNotBefore(notBefore);
            builder.SetNotAfter(notAfter);
            builder.SetPublicKey(keys.Public);
            // Signed with its own private key under signatureAlgorithm. This is the algorithm that
            // PdfSigner's hash choice is compared against.
            Org.BouncyCastle.X509.X509Certificate cert = builder.Generate(new Asn1SignatureFactory(signatureAlgorithm, keys.Private));
            // Mono reads PKCS#12 files made with the old algorithms only.
            Pkcs12Store store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            // One key entry, aliased "test", whose chain is just this certificate.
            store.SetKeyEntry("test", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
            var pfx = new System.IO.MemoryStream();
            store.Save(pfx, "test".ToCharArray(), new SecureRandom());
            // The password has to match the one used in Save above. Exportable lets the key be
            // read back out of the returned object.
            return new X509Certificate2(pfx.ToArray(), "test", X509KeyStorageFlags.Exportable);
        }

        public static X509Certificate2 Create() => Create(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
    }
}
