namespace softoken_signing.Utils
{
    /// <summary>
    /// Values of the browser's requests: the typeToken of a request, the type of each item, and
    /// the methods of the cloud signing service.
    /// </summary>
    public class Constant
    {
        public const string TYPE_TOKEN_PUBLIC = "TOKEN_PUBLIC";
        public const string TYPE_TOKEN_SOFT = "TOKEN_SOFT";
        public const string TYPE_TOKEN_PUBLIC_XML_PDF = "TOKEN_PUBLIC_XML_PDF";
        public const string TYPE_TOKEN_PUBLIC_HASH_PDF = "TOKEN_PUBLIC_HASH_PDF";
        public const string TYPE_TOKEN_PUBLIC_FIRST_REGISTRATION = "TOKEN_PUBLIC_FIRST_REGISTRATION";
        public const string TYPE_TOKEN_CLOUD_CA_SIGN_REGISTER = "CLOUD_CA_SIGN_REGISTER";
        public const string TYPE_TOKEN_CLOUD_CA_RECORD = "CLOUD_CA_RECORD";
        public const string TYPE_GET_VERSION_SIGN = "GET_VERSION_SIGN";

        // Item types; XML, PDF, WORD and EXCEL are also the files' extensions.
        public const string TYPE_SIGN_XML = "xml";
        public const string TYPE_SIGN_PDF = "pdf";
        public const string TYPE_SIGN_WORD = "docx";
        public const string TYPE_SIGN_EXCEL = "xlsx";
        public const string TYPE_SIGN_JSON_XML = "json_xml";
        public const string TYPE_INFO_XML_TO_CHUC = "info_xml";
        public const string TYPE_INFO_JSON_DKLD_FULL = "info_dkld";

        public const string METHOD_CLOUD_CA_CERT_INFO = "credentials/info";
        public const string METHOD_CLOUD_CA_AUTHORIZE = "credentials/authorize";
        public const string METHOD_CLOUD_CA_SIGN_HASH = "signatures/signHash";

        /// <summary>The element that holds the signature of a declaration signed through the cloud service.</summary>
        public const string paramNodeSign = "CKy_Dvi";
    }

    public class CONST
    {
        public const string HASH_ALGORITHM_SHA256 = "SHA256";
        public const string OID_NIST_SHA256 = "2.16.840.1.101.3.4.2.1";
        public const string OID_RSA_RSA = "1.2.840.113549.1.1.1";

        /// <summary>The version file shipped beside the exe.</summary>
        public static readonly string LocalVersionApp = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "version.json");

        // Handed to the gateway's Process.
        public const string TYPE_WS_PROCESS = "Process";
        public const string MSGTYPE_MSG_TOKHAI_BH = "TOKHAI_BH";
        public const string MSG_TOKHAI_BH = "GUI_TOKHAI_BH";
        public const string MSG_DKLD = "GUI_DKLD";
    }

    public class VersionApp
    {
        public string vrs { get; set; }
    }
}
