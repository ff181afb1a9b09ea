/*
 * Small helpers around the signing: an append-only text log, gzip of byte arrays, RestSharp calls
 * with bearer tokens that log and return null on a failed reply, an online revocation check, and a
 * wrapper that signs an Office file in place.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Core.SignServer.LibOffice;
using Core.SignServer.Util;
using RestSharp;

namespace softoken_signing.Utils
{
    public class ErrorLog
    {
        public static void WriteToErrorLog(string file, string message, string stackTrace, string title, string extra)
        {
            // Each entry is "time [title] message extra", then the stack trace, each ending in a
            // line break; AppendAllText creates the file when missing.
            File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2} {3}{4}{5}{4}", DateTime.Now, title, message, extra, Environment.NewLine, stackTrace));
        }
    }

    public class CompressFile
    {
        public static byte[] Compressbyte(byte[] data)
        {
            // ToArray runs after the GZipStream is disposed, since only disposing writes the gzip
            // footer; MemoryStream.ToArray still works on the closed stream.
            var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
                gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        public static byte[] Decompressbyte(byte[] data)
        {
            var output = new MemoryStream();
            // Input that is not gzip data makes the read throw instead of returning bytes.
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                gzip.CopyTo(output);
            return output.ToArray();
        }
    }

    public class RestSharpAPI
    {
        /// <summary>Asks the document service for the file at duongDan; returns its bytes as base64, or null.</summary>
        public static string CallAPIUsingRestSharp(string baseUrl, string resource, string token, string duongDan, Method method)
        {
            var request = new RestRequest(resource, method);
            request.AddHeader("Authorization", "Bearer " + token);
            request.AddJsonBody(new { DuongDan = duongDan });
            return Execute(baseUrl, request);
        }

        /// <summary>Sends the request as JSON to the cloud signing service; returns the reply's JSON, or null.</summary>
        public static string CallApiToCloudCa(string url, string methodName, string token, object request, Method method)
        {
            var restRequest = new RestRequest(methodName, method);
            restRequest.AddHeader("Authorization", "Bearer " + token);
            restRequest.AddJsonBody(request);
            return Execute(url, restRequest);
        }

        private static string Execute(string baseUrl, RestRequest request)
        {
            // IsSuccessful is false for transport errors (StatusCode 0) and for non-2xx replies
            // alike, and both give the caller null.
            IRestResponse response = new RestClient(baseUrl).Execute(request);
            if (!response.IsSuccessful)
            {
                // A 401 reply logs, for instance, "HTTP 401" with the error message, titled SUB,
                // with the request's resource as extra.
                ErrorLog.WriteToErrorLog(IVAN.IvanSign.fileLog, "HTTP " + (int)response.StatusCode + " " + response.ErrorMessage, "", "SUB", request.Resource);
                return null;
            }
            return response.Content;
        }
    }

    public enum CertRevocation
    {
        Good,
        CRL
    }

    public class VerifyCert
    {
        /// <summary>CRL when the certificate's chain reports it revoked.</summary>
        public static CertRevocation VerifyCRL(X509Certificate2 cert)
        {
            var chain = new X509Chain();
            // Online mode fetches revocation data while building the chain; only the Revoked flag
            // gives CRL, and other chain statuses return Good.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.Build(cert);
            return chain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.Revoked) ? CertRevocation.CRL : CertRevocation.Good;
        }
    }

    public class OfficeSigner
    {
        /// <summary>Checks the certificate against the document signing date, then signs the package in place.</summary>
        public static bool SignOfficeDocument(string path, X509Certificate2 certificate, DateTime date)
        {
            // Runs before signing, so an exception from it leaves the file unsigned.
            new CertificateChecker(certificate).CheckDate(date);
            // The result is OfficeServerSigning.SignFile's own; the extra file is looked up in a
            // javascript folder beside the exe.
            return OfficeServerSigning.SignFile(path, certificate, null, "", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "javascript", "SelviTo.sig"));
        }
    }
}
