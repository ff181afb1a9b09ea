/*
 * Plain data carriers with no logic. XmlToKhai and ChungTuDinhKem describe the files to sign and
 * where to fetch them. The dossier classes hold what IvanSign's dossier builders write. The
 * Credential, SignHash and Document classes have lowercase property names that Newtonsoft writes
 * and reads as JSON keys unchanged, in the shape of the cloud signing service's methods listed in
 * Constant.
 */
namespace softoken_signing.Utils
{
    /// <summary>An XML declaration to sign: held by the document service, or inline in DataFile (compressed).</summary>
    public class XmlToKhai
    {
        /// <summary>
        /// BaseUrl, Resource, Token and DuongDan line up with the baseUrl, resource, token and
        /// duongDan parameters of RestSharpAPI.CallAPIUsingRestSharp.
        /// </summary>
        public string BaseUrl { get; set; }
        public string Resource { get; set; }
        public string Token { get; set; }
        public string DuongDan { get; set; }
        /// <summary>
        /// By IvanSign's rule, the first element of this name anywhere in the document holds the
        /// signature, and a new one is made when none exists.
        /// </summary>
        public string NodeSign { get; set; }
        public string MaToKhai { get; set; }
        public string TenToKhai { get; set; }
        public string LoaiFile { get; set; }
        public string DataFile { get; set; }
        public bool IsCloudCa { get; set; }
        /// <summary>
        /// Holds the credential Id and bearer token for the cloud signing requests.
        /// </summary>
        public CloudCa CloudCa { get; set; }
    }

    /// <summary>An attached document (PDF or Office file) held by the document service.</summary>
    public class ChungTuDinhKem
    {
        public string BaseUrl { get; set; }
        public string Resource { get; set; }
        public string Token { get; set; }
        public string DuongDan { get; set; }
        public string MaSoThue { get; set; }
        public string TenCongTy { get; set; }
        public string LoaiFile { get; set; }
        public string MaToKhai { get; set; }
        public string TenToKhai { get; set; }
    }

    public class CloudCa
    {
        public string credentialID { get; set; }
        public string token { get; set; }
    }

    /// <summary>One signed file of a declaration dossier.</summary>
    public class BaoHiemDienTuThongTinHoSoFileToKhai
    {
        /// <summary>
        /// HoSo writes these six strings with WriteElementString in this order, which escapes them,
        /// so NoiDungFile can hold any text. FileToKhai adds nothing, so its lists pass to HoSo as
        /// this type.
        /// </summary>
        public string LoaiFile { get; set; }
        public string MaToKhai { get; set; }
        public string MoTaToKhai { get; set; }
        public string TenFile { get; set; }
        public string DoDaiFile { get; set; }
        public string NoiDungFile { get; set; }
    }

    /// <summary>One signed file of a first-registration dossier.</summary>
    public class FileToKhai : BaoHiemDienTuThongTinHoSoFileToKhai
    {
    }

    /// <summary>The organisation that sends a declaration dossier.</summary>
    public class ThongTinToChuc
    {
        public string node_ky { get; set; }
        /// <summary>
        /// HoSo opens an element of this name under HoSo, so it must be a valid XML name or
        /// XmlWriter throws.
        /// </summary>
        public string node_start { get; set; }
        public string username { get; set; }
        /// <summary>
        /// TaoGiaoDichToKhai's JSON takes tax_code, ten_to_chuc and username only, never this.
        /// </summary>
        public string password { get; set; }
        public string tax_code { get; set; }
        public string ten_to_chuc { get; set; }
    }

    /// <summary>The first-registration details.</summary>
    public class NoiDungDKLD
    {
        public string node_ky { get; set; }
        public string node_start { get; set; }
        /// <summary>
        /// Written under NoiDung as escaped text.
        /// </summary>
        public string noidung { get; set; }
    }

    public class CredentialInfoRequest
    {
        public string credentialID { get; set; }
        public string certificates { get; set; }
        public bool certInfo { get; set; }
        public bool authInfo { get; set; }
    }

    public class CredentialInfoResult
    {
        public CredentialCertificate cert { get; set; }
    }

    public class CredentialCertificate
    {
        /// <summary>
        /// IvanSign.GetX509Cert reads one such string as base64.
        /// </summary>
        public string[] certificates { get; set; }
    }

    public class CredentialAuthorizeRequest
    {
        public string credentialID { get; set; }
        public int numSignatures { get; set; }
        public Document[] documents { get; set; }
        public string[] hash { get; set; }
    }

    public class CredentialAuthorizeResult
    {
        /// <summary>
        /// SignHashRequest has a SAD field of the same type.
        /// </summary>
        public string SAD { get; set; }
    }

    public class SignHashRequest
    {
        public string credentialID { get; set; }
        public string SAD { get; set; }
        public Document[] documents { get; set; }
        public string[] hash { get; set; }
        public string hashAlgo { get; set; }
        /// <summary>
        /// CONST holds the SHA-256 and RSA OIDs as dotted strings of the kind these fields take.
        /// </summary>
        public string signAlgo { get; set; }
    }

    public class SignHashResult
    {
        public string[] signatures { get; set; }
    }

    public class Document
    {
        /// <summary>
        /// Both fields are plain strings serialized under these exact names.
        /// </summary>
        public string document_id { get; set; }
        public string document_name { get; set; }
    }
}
