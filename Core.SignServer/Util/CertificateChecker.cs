using System;
using System.Security.Cryptography.X509Certificates;

namespace Core.SignServer.Util
{
    /// <summary>
    /// Checker for certificates
    /// </summary>
    public class CertificateChecker
    {
        /// <summary>
        /// The certificate 
        /// </summary>
        private X509Certificate2 cert;

        /// <summary>
        /// Construtor
        /// </summary>
        public CertificateChecker() { }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="cert">certifficate</param>
        public CertificateChecker(X509Certificate2 cert) {
            this.cert = cert;
        }

        /// <summary>
        /// Check cert
        /// </summary>
        /// <param name="date">current date</param>
        /// <exception cref="System.Exception"></exception>
        public void CheckDate(DateTime date)
        {
            // Only calendar days are compared, so a certificate expiring on the signing day still
            // passes. The string is in local time and current culture, which DateTime.Parse reads
            // back the same way. A certificate must be set first, because the parameterless
            // constructor leaves it null.
            if (DateTime.Parse(cert.GetExpirationDateString()).Date < date.Date)
            {
                throw new Exception("Certificate is expired.");                
            }

            // A certificate that takes effect on the signing day also passes.
            if (DateTime.Parse(cert.GetEffectiveDateString()).Date > date.Date)
            {
                throw new Exception("Certificate was issued after the document signing date.");
            }
        }

        /// <summary>
        /// Get certificate
        /// </summary>
        /// <returns>get certificate</returns>
        public X509Certificate2 GetCert() {
            return cert;
        }

        /// <summary>
        /// Set certificate
        /// </summary>
        /// <param name="cert">cert</param>
        public void SetCert(X509Certificate2 cert) {
            this.cert = cert;
        }
    }
}
