/*
 * Runs as a one-shot signing helper: when the hidden form loads, it reads one JSON request, signs
 * what the request describes, writes one JSON reply and exits. The request comes either from a
 * base64 command-line argument or from a length-prefixed stdin message, and the reply uses the
 * same framing. OpenStandardStreamIn picks a handler by typeToken. Store handlers sign with a
 * local private key found by getPrivateKey, while cloud handlers send hashes to a remote signing
 * API and splice the returned signatures back in. Dossier handlers wrap the signed files into one
 * signed XML and submit it through ServicesClient, and shared static fields carry the framing
 * mode, nonce and certificate, so OpenStandardStreamIn must run before any reply.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using softoken_signing.IVAN;
using softoken_signing.ServiceReference;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Core.SignServer.Common;
using Core.SignServer.LibOffice;
using Core.SignServer.LibPdf;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using softoken_signing.Utils;
using System.Configuration;

namespace softoken_signing
{
    /// <summary>
    /// The form has no controls, and its Load handler ends the process before the form is of any
    /// other use. Every handler below is static and works through the static fields rather than
    /// through form state.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Holds the process command line once OpenStandardStreamIn has run. Both reply writers
        /// test its length. Two entries (the executable plus one argument) mean the request came as
        /// a base64 argument and the reply is written unframed. Any other count means
        /// length-prefixed stdin and a length-prefixed reply. Before it is set, the empty array
        /// selects the length-prefixed form.
        /// </summary>
        private static string[] arguments = new string[] { };
        /// <summary>
        /// RSA key of the store certificate most recently matched by getPrivateKey or
        /// getPrivateKeyBySerial. signHash_PdfArray and signXMLData sign with it directly. A lookup
        /// that finds no matching serial leaves it as it was, which is null in a fresh process.
        /// </summary>
        private static RSACryptoServiceProvider rsaCryptoService = null;
        /// <summary>
        /// Store certificate paired with rsaCryptoService and assigned in the same lookup. The XML,
        /// PDF and Office signers receive this object, so a store handler must call getPrivateKey
        /// before signing.
        /// </summary>
        private static System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = null;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Base64 DER certificate of the signer. Store handlers copy it from the request's
        /// certBase64 member, and selectCertificate fills it from the picked certificate. The cloud
        /// register handler overwrites it with the certificate the remote service returns. Most
        /// success replies echo it back.
        /// </summary>
        private static string certBase64;
        /// <summary>
        /// Only selectCertificate assigns it. When it is still null, string concatenation puts it
        /// into a reply as an empty value.
        /// </summary>
        private static string certSerial;
        /// <summary>
        /// Nonce from the current request, echoed verbatim into every reply. It is inserted without
        /// JSON escaping, so it must not contain quotes. If a reply is written before it is set,
        /// the nonce member is empty.
        /// </summary>
        private static string extensionNonce;
        /// <summary>
        /// Version string read by getVersionTool from the local version file. It is set to empty
        /// when the file cannot be read or has no vrs value.
        /// </summary>
        private static string version;
        /// <summary>
        /// Base URL of the remote signing API, read from the UrlCloudCA app setting when the form
        /// is constructed; it is null if the setting is absent. Only the two cloud handlers use it.
        /// </summary>
        private static string urlCloudCa = null;

        /// <summary>
        /// Service proxy the dossier handlers use to submit the signed dossier through Process. As
        /// a static field it is created when the class is first used, before any request is read.
        /// </summary>
        private static ServicesClient client = new ServicesClient();
        /// <summary>
        /// Reads the cloud API setting before the form is built, so urlCloudCa is already set when
        /// the Load handler dispatches a request.
        /// </summary>
        public MainForm()
        {
            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            //
            components = null;
            urlCloudCa = ConfigurationManager.AppSettings["UrlCloudCA"];
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The constructor sets components to null and nothing assigns it later, so this branch
            // does not run and disposal goes straight to the base class.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds an empty, untitled form and wires MainForm_Load, where all processing starts. No
        /// controls are added.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 62);
            this.Name = "MainForm";
            this.Text = "";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Processes the whole request synchronously and passes its result straight to
        /// Environment.Exit, so the process ends inside the Load event. The exit code is 1 for
        /// empty input or a request without action and nonce. Otherwise it is 0 once the request
        /// was parsed, whether or not the chosen handler sent an ERROR reply.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            Environment.Exit(OpenStandardStreamIn());
        }

        /// <summary>
        /// Answers a version request: it reloads the version file and replies SUCCESS with just a
        /// version member. An unreadable file still yields SUCCESS, with an empty version.
        /// </summary>
        private void getVersionSignTool()
        {
            getVersionTool();
            // Passes a bare member list without braces. OpenStandardMessageStreamOut adds the
            // nonce and result members and the closing brace, so version 7 with nonce n becomes
            // {"nonce":"n","result":"SUCCESS","version":"7"}.
            OpenStandardMessageStreamOut("\"version\":\"" + version + "\"", "SUCCESS");
        }

        /// <summary>
        /// Guards signXmlArray. That method reports its own failures, so this catch only sees
        /// exceptions thrown while its error reply is being written. Matching is on message text: a
        /// message containing the certificate store's Cannot find the requested object wording
        /// becomes user_cancel, and any other message is returned with a prefix.
        /// </summary>
        private void signWithJArray(JArray arrayInput)
        {
            try
            {
                signXmlArray(arrayInput);
            }
            catch (Exception ex)
            {
                // Every wrapper repeats this mapping, and signXMLData and getCertSerial use the
                // same text test. A change to the matched wording or the error texts has to be
                // made in all of them to keep replies consistent.
                if (ex.Message.Contains("Cannot find the requested object"))
                    OpenErrorStandardStreamOut("user_cancel", "ERROR");
                else
                    OpenErrorStandardStreamOut("Loi vong tron" + ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// Guards signXmlRegisterCloudCaArray. That method replies itself for expected failures but
        /// rethrows anything else from its outer catch, so unexpected errors such as a malformed
        /// item reach the mapping here.
        /// </summary>
        private void signRegisterCloudCaWithJArray(JArray arrayInput)
        {
            try
            {
                signXmlRegisterCloudCaArray(arrayInput);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Cannot find the requested object"))
                    OpenErrorStandardStreamOut("user_cancel", "ERROR");
                else
                    OpenErrorStandardStreamOut("Loi vong tron" + ex.Message, "ERROR");
            }

        }

        /// <summary>
        /// Guards signXml_PdfArray, whose outer catch logs and rethrows. Errors outside its
        /// per-file handling, such as a failed key lookup or a failed dossier build, are turned
        /// into the reply here.
        /// </summary>
        private void signXML_PdfWithJArray(JArray arrayInput)
        {
            try
            {
                signXml_PdfArray(arrayInput);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Cannot find the requested object"))
                    OpenErrorStandardStreamOut("user_cancel", "ERROR");
                else
                    OpenErrorStandardStreamOut("Loi vong tron" + ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// Guards signHash_PdfArray, which has no handler of its own. Every failure there,
        /// including a bad base64 hash or a key lookup failure, is reported from this catch.
        /// </summary>
        private void signHash_PdfWithArray(JArray arrayInput)
        {
            try
            {
                signHash_PdfArray(arrayInput);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Cannot find the requested object"))
                    OpenErrorStandardStreamOut("user_cancel", "ERROR");
                else
                    OpenErrorStandardStreamOut("Loi vong tron" + ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// Guards signFirstRegistrationArray, which catches and reports its own errors. Only a
        /// failure while writing its error reply gets here.
        /// </summary>
        private void signFirstRegistration(JArray arrayInput)
        {
            try
            {
                signFirstRegistrationArray(arrayInput);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Cannot find the requested object"))
                    OpenErrorStandardStreamOut("user_cancel", "ERROR");
                else
                    OpenErrorStandardStreamOut("Loi vong tron" + ex.Message, "ERROR");
            }

        }

        /// <summary>
        /// Guards signRecordUsingCloudCaArray, whose outer catch rethrows. Failures while
        /// collecting items, such as an item without a backtick-separated payload, end up in this
        /// mapping.
        /// </summary>
        private void signRecordCloudCaWithJArray(JArray arrayInput)
        {
            try
            {
                signRecordUsingCloudCaArray(arrayInput);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Cannot find the requested object"))
                    OpenErrorStandardStreamOut("user_cancel", "ERROR");
                else
                    OpenErrorStandardStreamOut("Loi vong tron" + ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// Reads one request, validates it, stores the mode and nonce in static fields and
        /// dispatches on typeToken. The handlers write the reply themselves, so the int returned is
        /// only the process exit code.
        /// </summary>
        private int OpenStandardStreamIn()
        {
            String input = "";
            arguments = Environment.GetCommandLineArgs();
            // A single extra argument means the whole request arrived as base64 text on the
            // command line, which is decoded as UTF-8.
            if (arguments.Length == 2)
            {
                //firefox support
                input = Encoding.UTF8.GetString(Convert.FromBase64String(arguments[1]));
            }
            else
            {
                //chrome support
                Stream stdin = Console.OpenStandardInput();

                // In length-prefixed mode, four bytes give the message length in the machine's
                // byte order as read by BitConverter. That order is little-endian on common
                // hardware, so 2A 00 00 00 means 42 bytes of message follow.
                byte[] bytes = new byte[4];

                stdin.Read(bytes, 0, 4);
                int length = BitConverter.ToInt32(bytes, 0);
                // Each byte becomes one char, so the text is built as if every byte were a
                // character. ASCII content comes through unchanged, while a multi-byte UTF-8
                // character becomes several chars.
                for (int i = 0; i < length; i++)
                    input += ((char)stdin.ReadByte()).ToString();
            }

            // Empty input ends with exit code 1, and no reply is written.
            if (string.IsNullOrWhiteSpace(input))
            {
                return 1;
            }
            // This is a plain substring test on the raw text, not a parse, so the words only have
            // to appear somewhere, even inside a value. On failure extensionNonce is still unset,
            // so the error reply carries an empty nonce.
            if(!input.Contains("action") || !input.Contains("nonce")) // mỗi request đều phải có action và nonce
            {
                OpenErrorStandardStreamOut("Wrong input mesage send", "ERROR");
                return 1;
            }

            // Strips every backslash from the raw text before parsing. This also removes JSON
            // escape sequences such as \" or \n, so request values must not rely on escapes.
            // Base64 payloads contain no backslashes and are unaffected.
            string[] stringSeparators = new string[] { "\\" };
            for (int i = 0; i < stringSeparators.Length; i++)
            {
                input = input.Replace(stringSeparators[i], string.Empty);
            }

            // A text that passes the checks above but is not valid JSON throws here, and nothing
            // in this method catches it.
            JObject googleMSG = JsonConvert.DeserializeObject<JObject>(input);
            string action = googleMSG["action"].Value<string>();
            extensionNonce = googleMSG["nonce"].Value<string>();

            // This is a substring match, so any action value containing getCertSerial is treated
            // as this request. It returns before typeToken is read, so a certificate-selection
            // request needs no typeToken. The action value is used for no other decision.
            if (action.Contains("getCertSerial"))
            {
                // hỏi số serial
                getCertSerial();
                return 0;
            }

            // Every other request is routed by typeToken alone.
            string typeToken = googleMSG["typeToken"].Value<string>();
            // A typeToken that matches none of the cases writes no reply and still returns exit
            // code 0.
            switch (typeToken)
            {
                // Local store signing: certBase64 names the certificate whose private key
                // getPrivateKey will look up. An array data member is a batch of compressed XML
                // documents, and a string is one base64 hash. Any other data type falls through
                // without a reply.
                case Constant.TYPE_TOKEN_PUBLIC:
                case Constant.TYPE_TOKEN_SOFT:
                    certBase64 = googleMSG["certBase64"].Value<string>();

                    if (googleMSG["data"].Type == JTokenType.Array)
                        signWithJArray(googleMSG["data"].Value<JArray>());
                    else if (googleMSG["data"].Type == JTokenType.String)
                        signXMLData(googleMSG["data"].Value<string>());

                    break;
                // Signs a mix of XML, PDF and Office files fetched from the given URLs with the
                // store certificate, then wraps them into one dossier and submits it.
                case Constant.TYPE_TOKEN_PUBLIC_XML_PDF:
                    certBase64 = googleMSG["certBase64"].Value<string>();
                    signXML_PdfWithJArray(googleMSG["data"].Value<JArray>());
                    break;
                // Signs precomputed hashes one by one with the store key and returns the raw
                // signatures.
                case Constant.TYPE_TOKEN_PUBLIC_HASH_PDF:
                    certBase64 = googleMSG["certBase64"].Value<string>();
                    signHash_PdfWithArray(googleMSG["data"].Value<JArray>());
                    break;
                // Builds a first-registration dossier signed with the store certificate; its XML
                // content comes inline rather than from a URL.
                case Constant.TYPE_TOKEN_PUBLIC_FIRST_REGISTRATION:
                    certBase64 = googleMSG["certBase64"].Value<string>();
                    signFirstRegistration(googleMSG["data"].Value<JArray>());
                    break;
                // The two cloud types do not read certBase64, because the signing certificate
                // comes from the remote service's credential info.
                case Constant.TYPE_TOKEN_CLOUD_CA_SIGN_REGISTER:
                    signRegisterCloudCaWithJArray(googleMSG["data"].Value<JArray>());
                    break;
                case Constant.TYPE_TOKEN_CLOUD_CA_RECORD:
                    signRecordCloudCaWithJArray(googleMSG["data"].Value<JArray>());
                    break;
                // Version query; it needs no certificate and no data member.
                case Constant.TYPE_GET_VERSION_SIGN:
                    getVersionSignTool();
                    break;
            }
            // Reached whatever the handler replied, so a handler's ERROR reply still exits with 0.
            return 0;
        }

        /// <summary>
        /// Writes one error reply of the form {nonce, result, message}. Only the message goes
        /// through JsonConvert.ToString, which quotes and escapes it; nonce and result are inserted
        /// raw. For nonce n1 and message user_cancel the text is
        /// {"nonce":"n1","result":"ERROR","message":"user_cancel"}.
        /// </summary>
        private static void OpenErrorStandardStreamOut(string msgdata, string result)
        {
            const string section1 = "{\"nonce\":\"";
            const string section2 = "\",\"result\":\"";
            const string section3 = "}";
            string output = section1 + extensionNonce + section2 + result + "\",\"message\":" + JsonConvert.ToString(msgdata) + section3;

            // Chooses the framing with the same test the input used, so the reply matches how the
            // request arrived.
            if (arguments.Length == 2)
            {
                //Firefox Support
                var stdout2 = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                // Console.SetOut routes Console.Out to this writer, which is closed right after
                // the write. Later writes through Console.Out would therefore go to a closed
                // writer.
                Console.SetOut(stdout2);
                Console.Out.Write(output);
                stdout2.Close();
            }
            else
            {
                //Chrome Support
                byte[] bytes = Encoding.UTF8.GetBytes(output);
                Stream stdout = Console.OpenStandardOutput();
                // Writes the byte count least significant byte first, regardless of machine order;
                // a 300-byte reply (0x012C) is prefixed 2C 01 00 00. The count is of UTF-8 bytes,
                // not characters, so characters outside ASCII add their full encoded size.
                stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
                stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
                stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
                stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
                stdout.Write(bytes, 0, bytes.Length);
                stdout.Flush();
                stdout.Close();
            }
        }

        /// <summary>
        /// Writes one success reply. message must be a ready JSON member list without braces and
        /// with its own quoting, because it is spliced in as is after the result member. Callers
        /// build it from raw strings, so values such as certBase64 or version must not contain
        /// quotes. Framing follows the same two modes as the error writer.
        /// </summary>
        private static void OpenStandardMessageStreamOut(string message, string result)
        {
            try
            {
                const string section1 = "{\"nonce\":\"";
                const string section2 = "\",\"result\":\"";
                const string section3 = "}";
                string output = section1 + extensionNonce + section2 + result + "\"," + message + section3;
                if (arguments.Length == 2)
                {
                    //Firefox Support
                    var stdout2 = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                    Console.SetOut(stdout2);
                    Console.Out.Write(output);
                    stdout2.Close();
                }
                else
                {
                    //Chrome Support
                    byte[] bytes = Encoding.UTF8.GetBytes(output);
                    Stream stdout = Console.OpenStandardOutput();
                    stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
                    stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
                    stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
                    stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
                    stdout.Write(bytes, 0, bytes.Length);
                    stdout.Flush();
                    stdout.Close();
                }
            }
            catch (Exception errorMessage)
            {
                // Logs a failure to write the reply and rethrows, so the calling handler's catch
                // decides what happens next.
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, errorMessage.Message, errorMessage.StackTrace, "SUB", "");
                throw;
            }

        }

        /// <summary>
        /// Lets the user pick a certificate from the current user's personal store in a selection
        /// dialog and records its serial and DER encoding in certSerial and certBase64. If nothing
        /// is selected it throws, and getCertSerial turns that into an error reply.
        /// </summary>
        private static void selectCertificate()
        {
            try
            {
                X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.ReadOnly);

                // SingleSelection limits the dialog to one certificate. Closing the dialog without
                // choosing returns an empty collection, which the check below rejects.
                X509Certificate2Collection collections = X509Certificate2UI.SelectFromCollection(x509Store.Certificates, "Via Token", "Vui lòng chọn chứng thư số của bạn",
                    X509SelectionFlag.SingleSelection);

                if (!(collections.Count > 0))
                {
                    x509Store.Close();
                    throw new Exception("Khong co certificate nao!");
                }
                // With single selection, the first element is the chosen certificate.
                X509Certificate2Enumerator x509Enum = collections.GetEnumerator();
                x509Enum.MoveNext();

                certSerial = x509Enum.Current.SerialNumber;
                // Exporting as Cert yields only the public DER certificate, without the private
                // key, and it is base64-encoded for the reply.
                certBase64 = Convert.ToBase64String(x509Enum.Current.Export(X509ContentType.Cert));

                x509Store.Close();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                // Rethrows to getCertSerial after logging. getCertSerial inspects the message
                // text, so the message decides between the user_cancel and certSerialJValue
                // replies.
                throw ex;
            }
        }

        /// <summary>
        /// Loads the version record from the JSON file at CONST.LocalVersionApp and keeps only its
        /// vrs value. A missing file, unreadable JSON, a null record or a null vrs all leave
        /// version empty. Errors are logged and never thrown.
        /// </summary>
        private static void getVersionTool()
        {
            try
            {
                VersionApp _version = JsonConvert.DeserializeObject<VersionApp>(File.ReadAllText(CONST.LocalVersionApp));

                if (_version != null)
                {
                    version = _version.vrs ?? "";
                }
                else
                {
                    version = "";
                }

            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                version = "";
            }
        }

        /// <summary>
        /// Serves the certificate-selection action. On success it replies with certBase64,
        /// certSerial and version. On failure it logs and replies user_cancel when the message
        /// matches the store's not-found wording, and certSerialJValue for anything else, including
        /// closing the dialog without a choice.
        /// </summary>
        private static void getCertSerial()
        {
            try
            {
                selectCertificate();
                getVersionTool();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                if (ex.Message.Contains("Cannot find the requested object"))
                {
                    OpenErrorStandardStreamOut("user_cancel", "ERROR");
                    return;
                }

                OpenErrorStandardStreamOut("certSerialJValue", "ERROR");
                return;
            }
            // Runs only after both steps succeeded. getVersionTool never throws, so a selection
            // failure is the only way into the catch above.
            OpenStandardMessageStreamOut("\"certBase64\":\"" + certBase64 + "\",\"certSerial\":\"" + certSerial + "\",\"version\":\"" + version + "\"", "SUCCESS");
        }

        /// <summary>
        /// Finds the private key for a certificate given as base64 DER, parsing that certificate
        /// only to read its serial. It scans the current user's personal store and, at the first
        /// certificate with the same serial, stores that certificate and its key in the static
        /// fields. The comparison ignores letter case, so 0a1b and 0A1B match. No match leaves both
        /// fields unchanged without an error.
        /// </summary>
        private static void getPrivateKey(string certBase64Input)
        {
            try
            {
                X509Certificate certInput = new X509Certificate(Convert.FromBase64String(certBase64Input));
                X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.ReadOnly);

                X509Certificate2Enumerator x509Enum = x509Store.Certificates.GetEnumerator();
                while (x509Enum.MoveNext())
                {
                    X509Certificate2 cert = x509Enum.Current;
                    if (cert.GetSerialNumberString().ToUpper() == certInput.GetSerialNumberString().ToUpper())
                    {
                        // The explicit cast needs the key exposed as RSACryptoServiceProvider, and
                        // any other key type throws InvalidCastException. A certificate without a
                        // private key yields null, which leads to the exception below.
                        rsaCryptoService = (RSACryptoServiceProvider)cert.PrivateKey;
                        certificate = cert;
                        if (rsaCryptoService == null)
                        {
                            throw new Exception("Khong the Sign!");
                        }
                        break;
                    }
                }
                x509Store.Close();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                // Logs and rethrows, so the signing handler's own catch or its wrapper produces
                // the reply.
                throw ex;
            }
        }

        /// <summary>
        /// Same lookup as getPrivateKey, but it compares against a serial string the caller already
        /// has instead of parsing a certificate. The same case-insensitive rule and no-match
        /// behaviour apply.
        /// </summary>
        private static void getPrivateKeyBySerial(string serialCert)
        {
            try
            {
                X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.ReadOnly);

                X509Certificate2Enumerator x509Enum = x509Store.Certificates.GetEnumerator();
                while (x509Enum.MoveNext())
                {
                    X509Certificate2 cert = x509Enum.Current;
                    if (cert.GetSerialNumberString().ToUpper() == serialCert.ToUpper())
                    {
                        rsaCryptoService = (RSACryptoServiceProvider)cert.PrivateKey;
                        certificate = cert;
                        if (rsaCryptoService == null)
                        {
                            throw new Exception("Khong the Sign!");
                        }
                        break;
                    }
                }
                x509Store.Close();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                throw ex;
            }
        }
        /// <summary>
        /// Signs a batch of compressed XML documents with the store certificate. Each item has
        /// three backtick-separated fields: base64 of the compressed XML, then two node values.
        /// Field 2 goes where other handlers pass the node to sign, and field 1 where they pass
        /// MaToKhai or node_start. Results are base64 of the compressed signed XML, in input order.
        /// </summary>
        private static void signXmlArray(JArray hashValue)
        {
            try
            {
                // Loads certificate and rsaCryptoService from certBase64 before any item is
                // processed. A lookup failure lands in the catch below.
                getPrivateKey(certBase64);

                JArray jArray = new JArray();
                string dateTime = "";
                foreach (var hash in hashValue.Children())
                {
                    string item = (string)hash;

                    // An item with fewer than three fields throws IndexOutOfRangeException, which
                    // ends the whole batch with the generic error reply.
                    string[] arrayNodeSignXml = item.Split(new Char[] { '`' });

                    string content = string.Empty;

                    XmlDocument doc = new XmlDocument();
                    // Loading with PreserveWhitespace off drops insignificant whitespace.
                    // Switching it on after loading means a later save of this document will not
                    // re-indent it.
                    doc.PreserveWhitespace = false;
                    doc.LoadXml(Encoding.UTF8.GetString(CompressFile.Decompressbyte(Convert.FromBase64String(arrayNodeSignXml[0]))));

                    doc.PreserveWhitespace = true;
                    string dataSigned = string.Empty;
                    // Sign_Enveloped_BH returns the signing time and hands back the signed XML
                    // through dataSigned. Only the time from the last item survives the loop and
                    // is reported as signDate, which stays empty for an empty batch.
                    dateTime = IvanSign.Sign_Enveloped_BH(doc, ref dataSigned, certificate, arrayNodeSignXml[2], Core.SignServer.Common.CONSTANT.XML_SIGN_MODE_APPENDED, Core.SignServer.Common.CONSTANT.NODE_REPLACE, arrayNodeSignXml[1]);

                    // Compressed with the same CompressFile helper that decompressed the input,
                    // then base64-encoded, so the caller reverses the same two steps.
                    string compressStringPrint = Convert.ToBase64String(CompressFile.Compressbyte(Encoding.UTF8.GetBytes(dataSigned)));

                    jArray.Add(compressStringPrint);
                }
                // JArray.ToString() produces indented text, and removing the line breaks keeps the
                // member on one line inside the hand-built reply. An empty input array still
                // replies SUCCESS with data [].
                OpenStandardMessageStreamOut("\"data\":" + jArray.ToString().Replace("\r\n", string.Empty) +
                    ",\"certBase64\":\"" + certBase64 + "\",\"certSerial\":\"" + certSerial + "\",\"signDate\":\"" + dateTime + "\"", "SUCCESS");
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                // Any failure is reported here with a fixed message, so the wrapper's user_cancel
                // mapping never applies to this handler's signing errors.
                OpenErrorStandardStreamOut("Ky XML TKHQ BRAROVIK Failed", "ERROR");
            }
        }

        /// <summary>
        /// Hàm ký xml pdf ở đây
        /// </summary>
        /// <param name="hashValue"></param>
        private static void signXml_PdfArray(JArray hashValue)
        {
            // Each item is type`payload, where the payload is base64 JSON. XML, PDF, Word and
            // Excel items are downloaded from their descriptor's BaseUrl and Resource, signed with
            // the store certificate and collected as file entries, while a TYPE_INFO_XML_TO_CHUC
            // item supplies ThongTinToChuc. When at least one file was signed, GetHoSoIVAN wraps
            // the entries into one dossier XML, which is signed, saved locally and submitted
            // through client.Process. The service's first return value becomes the reply data. Any
            // failed file stops the whole batch with an error reply.
            try
            {
                getPrivateKey(certBase64);

                JArray jArray = new JArray();
                string dateTime = "";
                // Timestamp shared by every file name in this batch: ddMMyy, then HHmmss, then the
                // UTC offset with its colon removed, so an offset of +07:00 ends the string with
                // +0700.
                string timeNow = DateTime.Now.ToString("ddMMyyHHmmsszzz").Replace(":", "");

                // Per-day working folder beside the executable, named with a space and the
                // dd-MM-yy date. All downloaded and signed files of the day collect there, and
                // this method does not delete them.
                string nnTepTam =
                    Application.StartupPath +
                                "\\ToKhaiHoSoCungNhau " +
                                DateTime.Now.ToString("dd-MM-yy") +
                                "\\";

                if (!Directory.Exists(nnTepTam))
                {
                    Directory.CreateDirectory(nnTepTam);
                }
                // Path of the local copy of the signed dossier, written just before submission.
                string strXmlToSaveBH = nnTepTam + string.Format("{0}_{1}.xml", "KYTKHSCNA", timeNow);

                List<BaoHiemDienTuThongTinHoSoFileToKhai> lstFileToKhai = new List<BaoHiemDienTuThongTinHoSoFileToKhai>();
                ThongTinToChuc thongtinToChuc = new ThongTinToChuc();

                foreach (var hash in hashValue.Children())
                {
                    string item = (string)hash;

                    string[] arrayNodeForSign = item.Split(new Char[] { '`' });

                    // The first field selects the handling and the second is the base64 JSON
                    // descriptor. A type not listed in the switch is skipped; the info type is the
                    // one exception, because it is checked after the switch.
                    string loaiFileKy = arrayNodeForSign[0];
                    switch(loaiFileKy)
                    {
                        case Constant.TYPE_SIGN_XML:
                            {
                                XmlToKhai xmlToKhai = JsonConvert.DeserializeObject<XmlToKhai>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));
                                // Downloads the declaration with a POST using the descriptor's
                                // token and path, and takes a non-empty response as base64 XML. An
                                // empty response ends the batch with an error.
                                string responseCalHTTPgetTKhai = RestSharpAPI.CallAPIUsingRestSharp(xmlToKhai.BaseUrl, xmlToKhai.Resource, xmlToKhai.Token, xmlToKhai.DuongDan, Method.POST);
                                if (!string.IsNullOrEmpty(responseCalHTTPgetTKhai))
                                {
                                    XmlDocument doc = new XmlDocument();
                                    doc.PreserveWhitespace = false;
                                    doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(responseCalHTTPgetTKhai)));
                                    doc.PreserveWhitespace = true;
                                    string dataSigned = string.Empty;
                                    // Signs using the descriptor's NodeSign and MaToKhai;
                                    // dataSigned receives the signed XML text.
                                    dateTime = IvanSign.Sign_Enveloped_BH(doc, ref dataSigned, certificate, xmlToKhai.NodeSign, Core.SignServer.Common.CONSTANT.XML_SIGN_MODE_APPENDED, Core.SignServer.Common.CONSTANT.NODE_REPLACE, xmlToKhai.MaToKhai);
                                    string fileContentBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataSigned));

                                    BaoHiemDienTuThongTinHoSoFileToKhai baoHiemDienTuThongTinHoSoFileToKhai = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                    baoHiemDienTuThongTinHoSoFileToKhai.LoaiFile = xmlToKhai.LoaiFile;
                                    baoHiemDienTuThongTinHoSoFileToKhai.MaToKhai = xmlToKhai.MaToKhai;
                                    baoHiemDienTuThongTinHoSoFileToKhai.MoTaToKhai = xmlToKhai.TenToKhai;
                                    // Named from the batch timestamp and MaToKhai, so timestamp T
                                    // and code 01 give T_01_0.xml. Two XML items with the same
                                    // MaToKhai therefore get the same name.
                                    baoHiemDienTuThongTinHoSoFileToKhai.TenFile = string.Format("{0}_{1}_0.xml", timeNow, xmlToKhai.MaToKhai);
                                    // DoDaiFile is the signed text's UTF-8 byte count as a decimal
                                    // string, not the base64 length; <a/> would give 4.
                                    baoHiemDienTuThongTinHoSoFileToKhai.DoDaiFile = Encoding.UTF8.GetBytes(dataSigned).Length.ToString();
                                    baoHiemDienTuThongTinHoSoFileToKhai.NoiDungFile = fileContentBase64;
                                    lstFileToKhai.Add(baoHiemDienTuThongTinHoSoFileToKhai);
                                }
                                else
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Lay dt ky file xml khong duoc", "", "SUB", "");
                                    OpenErrorStandardStreamOut("Lay dt ky file xml khong duoc", "ERROR");
                                    return;
                                }
                            }
                            break;


                        case Constant.TYPE_SIGN_PDF:
                            try
                            {
                                // A new GUID in each PDF path keeps the PDFs of one batch from
                                // overwriting each other in the shared folder.
                                string strPDFPhamLuat = nnTepTam + string.Format("{0}_{1}_{2}.pdf", "KYTKHSCNA", timeNow, Guid.NewGuid().ToString());

                                ChungTuDinhKem pdfToKhai = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));

                                string responseCalHTTPgetTKhai = RestSharpAPI.CallAPIUsingRestSharp(pdfToKhai.BaseUrl, pdfToKhai.Resource, pdfToKhai.Token, pdfToKhai.DuongDan, Method.POST);

                                if (!string.IsNullOrEmpty(responseCalHTTPgetTKhai))
                                {
                                    // Decodes the response into the PDF's bytes and writes them to
                                    // disk, because PdfSigner.SignDefaultLocation takes a file
                                    // path. The signed result is then read back from that same
                                    // path.
                                    File.WriteAllBytes(strPDFPhamLuat, Convert.FromBase64String(responseCalHTTPgetTKhai));
                                    if (File.Exists(strPDFPhamLuat))
                                    {
                                        // MaSoThue and TenCongTy from the descriptor are passed to
                                        // the PDF signer unchanged.
                                        PdfSigner.SignDefaultLocation(strPDFPhamLuat, certificate, pdfToKhai.MaSoThue, pdfToKhai.TenCongTy);
                                        if (File.Exists(strPDFPhamLuat))
                                        {
                                            byte[] fileBytes = File.ReadAllBytes(strPDFPhamLuat);
                                            string fileContentBase64 = Convert.ToBase64String(fileBytes);

                                            BaoHiemDienTuThongTinHoSoFileToKhai baoHiemDienTuThongTinHoSoFileToKhai = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                            baoHiemDienTuThongTinHoSoFileToKhai.LoaiFile = pdfToKhai.LoaiFile;
                                            baoHiemDienTuThongTinHoSoFileToKhai.MaToKhai = pdfToKhai.MaToKhai;
                                            baoHiemDienTuThongTinHoSoFileToKhai.MoTaToKhai = pdfToKhai.TenToKhai;
                                            // Unlike XML entries, a PDF entry keeps its on-disk
                                            // file name, GUID included.
                                            baoHiemDienTuThongTinHoSoFileToKhai.TenFile = Path.GetFileName(strPDFPhamLuat);
                                            baoHiemDienTuThongTinHoSoFileToKhai.DoDaiFile = fileBytes.Length.ToString();
                                            baoHiemDienTuThongTinHoSoFileToKhai.NoiDungFile = fileContentBase64;
                                            lstFileToKhai.Add(baoHiemDienTuThongTinHoSoFileToKhai);
                                        }
                                        else
                                        {
                                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, "File PDF không tồn tại trên máy", "", "SUB", "");
                                            OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "File PDF không tồn tại trên máy", "", "SUB", "");
                                        OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                        return;
                                    }
                                }
                                else
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "File PDF không tồn tại trên máy", "", "SUB", "");
                                    OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                    return;
                                }
                            }
                            catch(Exception ex)
                            {
                                // Any exception in this branch, from decoding to signing, ends the
                                // batch with the same PDF failure reply.
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                return;
                            }

                            break;


                        case Constant.TYPE_SIGN_WORD:
                        case Constant.TYPE_SIGN_EXCEL:
                            {
                                // The type field itself becomes the file extension, so the Word
                                // and Excel type constants double as extensions for the downloaded
                                // file.
                                string strDocPhamLuat = nnTepTam + string.Format("{0}_{1}_{2}.{3}", "KYTKHSCNA", timeNow, Guid.NewGuid().ToString(), arrayNodeForSign[0]);
                                ChungTuDinhKem docToKhai = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));
                                string responseCalHTTPgetTKhai = RestSharpAPI.CallAPIUsingRestSharp(docToKhai.BaseUrl, docToKhai.Resource, docToKhai.Token, docToKhai.DuongDan, Method.POST);
                                if (!string.IsNullOrEmpty(responseCalHTTPgetTKhai))
                                {
                                    File.WriteAllBytes(strDocPhamLuat, Convert.FromBase64String(responseCalHTTPgetTKhai));
                                    // OfficeSigner signs the written file with the store
                                    // certificate at the current time and reports success as a
                                    // bool.
                                    bool signedOffice = OfficeSigner.SignOfficeDocument(strDocPhamLuat, certificate, DateTime.Now);
                                    if (signedOffice)
                                    {
                                        if (File.Exists(strDocPhamLuat))
                                        {
                                            byte[] fileBytes = File.ReadAllBytes(strDocPhamLuat);
                                            string fileContentBase64 = Convert.ToBase64String(fileBytes);

                                            BaoHiemDienTuThongTinHoSoFileToKhai baoHiemDienTuThongTinHoSoFileToKhai = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                            baoHiemDienTuThongTinHoSoFileToKhai.LoaiFile = docToKhai.LoaiFile;
                                            baoHiemDienTuThongTinHoSoFileToKhai.MaToKhai = docToKhai.MaToKhai;
                                            baoHiemDienTuThongTinHoSoFileToKhai.MoTaToKhai = docToKhai.TenToKhai;
                                            baoHiemDienTuThongTinHoSoFileToKhai.TenFile = Path.GetFileName(strDocPhamLuat);
                                            baoHiemDienTuThongTinHoSoFileToKhai.DoDaiFile = fileBytes.Length.ToString();
                                            baoHiemDienTuThongTinHoSoFileToKhai.NoiDungFile = fileContentBase64;
                                            lstFileToKhai.Add(baoHiemDienTuThongTinHoSoFileToKhai);
                                        }
                                    }
                                    else
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Ky doc khong duoc", "", "SUB", "");
                                        OpenErrorStandardStreamOut("Ky Doc Failed", "ERROR");
                                        return;
                                    }
                                }
                                else
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Lay dt ky file doc khong duoc", "", "SUB", "");
                                    OpenErrorStandardStreamOut("Ky Doc Failed", "ERROR");
                                    return;
                                }
                            }
                            break;
                    }

                    // Checked after the switch rather than as a case. An item of this type may
                    // appear anywhere in the array and the last one wins; without one, the dossier
                    // is built from an empty ThongTinToChuc.
                    if (loaiFileKy.Equals(Constant.TYPE_INFO_XML_TO_CHUC))
                    {
                        thongtinToChuc = JsonConvert.DeserializeObject<ThongTinToChuc>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));
                    }

                }

                // With no signed files, nothing is wrapped or submitted, and the reply is SUCCESS
                // with an empty data array.
                if(lstFileToKhai.Count > 0)
                {
                    // GetHoSoIVAN turns the entries and ThongTinToChuc into the dossier XML bytes.
                    // These are signed like a single declaration, with node_ky as the node to sign
                    // and node_start in the last position.
                    byte[] fileHoSo = IvanSign.GetHoSoIVAN(lstFileToKhai, thongtinToChuc);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = false;
                    doc.LoadXml(Encoding.UTF8.GetString(fileHoSo));
                    doc.PreserveWhitespace = true;
                    string dataSigned = string.Empty;
                    dateTime = IvanSign.Sign_Enveloped_BH(doc, ref dataSigned, certificate, thongtinToChuc.node_ky, Core.SignServer.Common.CONSTANT.XML_SIGN_MODE_APPENDED, Core.SignServer.Common.CONSTANT.NODE_REPLACE, thongtinToChuc.node_start);

                    // The signed dossier is saved locally before submission, so a copy exists even
                    // if the service call fails.
                    File.WriteAllText(strXmlToSaveBH, dataSigned);

                    // TaoGiaoDichToKhai builds the message content from ThongTinToChuc. The signed
                    // dossier travels separately, compressed, in the next call.
                    string msgContent = IvanSign.TaoGiaoDichToKhai(thongtinToChuc);
                    object[] RetValues = null;
                    try
                    {
                        // Submits with the username and password carried in ThongTinToChuc. The
                        // service answers through the RetValues array passed by reference.
                        client.Process(CONST.TYPE_WS_PROCESS,
                                                thongtinToChuc.username,
                                                thongtinToChuc.password,
                                                CONST.MSGTYPE_MSG_TOKHAI_BH,
                                                CONST.MSG_TOKHAI_BH,
                                                msgContent,
                                                CompressFile.Compressbyte(Encoding.UTF8.GetBytes(dataSigned)),
                                                ref RetValues);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                        OpenErrorStandardStreamOut("Gui Tờ khai lỗi service", "ERROR");
                        return;
                    }

                    // Only the first return value is used; it is converted to text and becomes the
                    // single element of the reply's data array.
                    if (RetValues != null)
                    {
                        jArray.Add(RetValues[0].ToString());
                    }
                    else
                    {
                        jArray.Add("{\"Message\":;\"Server loi khong tra gd\"}");
                        OpenErrorStandardStreamOut("Gui Tờ khai lỗi service", "ERROR");
                        return;
                    }
                }
                // This reply has no signDate member, unlike the one from signXmlArray.
                OpenStandardMessageStreamOut("\"data\":" + jArray.ToString().Replace("\r\n", string.Empty) + 
                    ",\"certBase64\":\"" + certBase64 + "\",\"certSerial\":\"" + certSerial + "\"", "SUCCESS");
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                // Rethrown so the wrapper maps it. Per-file failures have already replied and
                // returned before reaching this point.
                throw ex;
            }
        }
        /// <summary>
        /// ky ho so dang ky lan dau ở đây
        /// </summary>
        /// <param name="hashValue"></param>
        private static void signFirstRegistrationArray(JArray hashValue)
        {
            // Follows the same collect, wrap, sign and submit sequence as signXml_PdfArray, with
            // these differences. XML items carry their compressed document inline in DataFile
            // instead of being downloaded, and Word and Excel items are not handled. The dossier
            // data comes from a TYPE_INFO_JSON_DKLD_FULL item as NoiDungDKLD, GetHoSoDKLD does the
            // wrapping, and submission uses MSG_DKLD with empty credentials. Any exception
            // reaching the outer catch is reported here rather than rethrown.
            try
            {
                getPrivateKey(certBase64);

                JArray jArray = new JArray();
                string dateTime = "";
                // Same batch timestamp format as in signXml_PdfArray; it appears in every file
                // name of this run.
                string timeNow = DateTime.Now.ToString("ddMMyyHHmmsszzz").Replace(":", "");

                string nnTepTam =
                    Application.StartupPath +
                                "\\ToKhaiHoSoCungNhau " +
                                DateTime.Now.ToString("dd-MM-yy") +
                                "\\";

                if (!Directory.Exists(nnTepTam))
                {
                    Directory.CreateDirectory(nnTepTam);
                }

                string strXmlToSaveBH = nnTepTam + string.Format("{0}_{1}.xml",
                    "KYTKHSCNA", timeNow);

                List<FileToKhai> lstFileToKhai = new List<FileToKhai>();
                NoiDungDKLD noiDungDKLD = new NoiDungDKLD();

                // Placeholder only: each accepted file gets a fresh FileToKhai, so list entries
                // never share one instance.
                FileToKhai fileToKhai = new FileToKhai();

                foreach (var hash in hashValue.Children())
                {

                    string item = (string)hash;

                    string[] arrayNodeForSign = item.Split(new Char[] { '`' });

                    string loaiFileKy = arrayNodeForSign[0];
                    switch (loaiFileKy)
                    {
                        case Constant.TYPE_SIGN_XML:
                            try
                            {
                                XmlToKhai xmlToKhai = JsonConvert.DeserializeObject<XmlToKhai>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));

                                XmlDocument doc2 = new XmlDocument();
                                doc2.PreserveWhitespace = false;
                                // DataFile is base64 of compressed XML and is reversed here with
                                // the same CompressFile helper used for other inputs.
                                doc2.LoadXml(Encoding.UTF8.GetString(CompressFile.Decompressbyte(Convert.FromBase64String(xmlToKhai.DataFile))));
                                doc2.PreserveWhitespace = true;

                                string dataSigned = string.Empty;
                                dateTime = IvanSign.Sign_Enveloped_BH(doc2, ref dataSigned, certificate, xmlToKhai.NodeSign, Core.SignServer.Common.CONSTANT.XML_SIGN_MODE_APPENDED,
                                    Core.SignServer.Common.CONSTANT.NODE_REPLACE, xmlToKhai.MaToKhai);
                                string fileContentBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataSigned));
                                fileToKhai = new FileToKhai();
                                fileToKhai.LoaiFile = xmlToKhai.LoaiFile;
                                fileToKhai.MaToKhai = xmlToKhai.MaToKhai;
                                fileToKhai.MoTaToKhai = xmlToKhai.TenToKhai;
                                // Same naming as in signXml_PdfArray: batch timestamp, MaToKhai,
                                // then _0.xml.
                                fileToKhai.TenFile = string.Format("{0}_{1}_0.xml", timeNow, xmlToKhai.MaToKhai);
                                fileToKhai.DoDaiFile = Encoding.UTF8.GetBytes(dataSigned).Length.ToString();
                                fileToKhai.NoiDungFile = fileContentBase64;
                                lstFileToKhai.Add(fileToKhai);
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                // Any failure in this item, including bad base64 or bad XML, ends
                                // the batch with this reply.
                                OpenErrorStandardStreamOut("Ky XML TKHQ Loi", "ERROR");
                                return;
                            }

                            break;
                        case Constant.TYPE_SIGN_PDF:
                            try
                            {
                                string strPDFPhamLuat = nnTepTam + string.Format("{0}_{1}_{2}.pdf", "KYTKHSCNA", timeNow, Guid.NewGuid().ToString());

                                ChungTuDinhKem pdfToKhai = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));

                                string responseCalHTTPgetTKhai = RestSharpAPI.CallAPIUsingRestSharp(pdfToKhai.BaseUrl, pdfToKhai.Resource, pdfToKhai.Token, pdfToKhai.DuongDan, Method.POST);

                                if (!string.IsNullOrEmpty(responseCalHTTPgetTKhai))
                                {
                                    File.WriteAllBytes(strPDFPhamLuat, Convert.FromBase64String(responseCalHTTPgetTKhai));
                                    if (File.Exists(strPDFPhamLuat))
                                    {
                                        PdfSigner.SignDefaultLocation(strPDFPhamLuat, certificate, pdfToKhai.MaSoThue, pdfToKhai.TenCongTy);
                                        if (File.Exists(strPDFPhamLuat))
                                        {
                                            byte[] fileBytes = File.ReadAllBytes(strPDFPhamLuat);
                                            string fileContentBase64 = Convert.ToBase64String(fileBytes);

                                            fileToKhai = new FileToKhai();
                                            fileToKhai.LoaiFile = pdfToKhai.LoaiFile;
                                            fileToKhai.MaToKhai = pdfToKhai.MaToKhai;
                                            fileToKhai.MoTaToKhai = pdfToKhai.TenToKhai;
                                            fileToKhai.TenFile = Path.GetFileName(strPDFPhamLuat);
                                            fileToKhai.DoDaiFile = fileBytes.Length.ToString();
                                            fileToKhai.NoiDungFile = fileContentBase64;
                                            lstFileToKhai.Add(fileToKhai);
                                        }
                                    }
                                    else
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "File PDF không tồn tại trên máy", "", "SUB", "");
                                        OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                        return;
                                    }
                                }
                                else
                                {
                                    // An empty download ends the batch; unlike the other failures
                                    // in this branch, it is not logged.
                                    OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                return;
                            }

                            break;

                        // Supplies the NoiDungDKLD used for wrapping, for the signing nodes and
                        // for the message content. The last such item wins, and without one an
                        // empty NoiDungDKLD is used.
                        case Constant.TYPE_INFO_JSON_DKLD_FULL:
                            noiDungDKLD = JsonConvert.DeserializeObject<NoiDungDKLD>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));
                            break;

                    }

                }

                if (lstFileToKhai.Count > 0)
                {
                    // GetHoSoDKLD builds the registration dossier from the signed files and
                    // NoiDungDKLD; signing then uses its node_ky and node_start.
                    byte[] fileHoSo = IvanSign.GetHoSoDKLD(lstFileToKhai, noiDungDKLD);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = false;
                    doc.LoadXml(Encoding.UTF8.GetString(fileHoSo));
                    doc.PreserveWhitespace = true;
                    string dataSigned = string.Empty;
                    dateTime = IvanSign.Sign_Enveloped_BH(doc, ref dataSigned, certificate, noiDungDKLD.node_ky, Core.SignServer.Common.CONSTANT.XML_SIGN_MODE_APPENDED,
                        Core.SignServer.Common.CONSTANT.NODE_REPLACE, noiDungDKLD.node_start);
                    File.WriteAllText(strXmlToSaveBH, dataSigned);

                    // The message content is taken directly from NoiDungDKLD.noidung rather than
                    // generated.
                    string msgContent = noiDungDKLD.noidung;
                    object[] RetValues = null;
                    try
                    {
                        // Submitted with an empty username and password and the MSG_DKLD message
                        // code, unlike the declaration dossier.
                        client.Process(CONST.TYPE_WS_PROCESS,
                                                "",
                                                "",
                                                CONST.MSGTYPE_MSG_TOKHAI_BH,
                                                CONST.MSG_DKLD,
                                                msgContent,
                                                CompressFile.Compressbyte(Encoding.UTF8.GetBytes(dataSigned)),
                                                ref RetValues);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                        OpenErrorStandardStreamOut("Gui Tờ khai lỗi service", "ERROR");
                        return;
                    }

                    if (RetValues != null)
                    {
                        jArray.Add(RetValues[0].ToString());
                    }
                    else
                    {
                        jArray.Add("{\"Message\":;\"Server loi khong tra gd\"}");
                        OpenErrorStandardStreamOut("Gui Tờ khai lỗi service", "ERROR");
                        return;
                    }
                }
                OpenStandardMessageStreamOut("\"data\":" + jArray.ToString().Replace("\r\n", string.Empty) +
                    ",\"certBase64\":\"" + certBase64 + "\",\"certSerial\":\"" + certSerial + "\"", "SUCCESS");

            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                // All unexpected failures are reported with the service error text, so the
                // wrapper's user_cancel mapping does not apply here.
                OpenErrorStandardStreamOut("Gui Tờ khai lỗi service", "ERROR");
            }
        }
        /// <summary>
        /// ky danh sach hash pdf
        /// </summary>
        /// <param name="hashValue"></param>
        private static void signHash_PdfArray(JArray hashValue)
        {
            // Signs each array item, a base64 hash, with the store RSA key and returns the base64
            // signatures in input order. There is no catch here, so a key lookup failure, a bad
            // base64 item or a null rsaCryptoService is reported by signHash_PdfWithArray.
            getPrivateKey(certBase64);

            JArray jArray = new JArray();
            foreach (var hash in hashValue.Children())
            {
                string item = (string)hash;
                byte[] hashbyte = System.Convert.FromBase64String(item);
                // SignHash signs the bytes as an already computed digest of the algorithm whose
                // OID CryptoConfig maps from CONST.HASH_ALGORITHM_SHA256, with PKCS#1 v1.5
                // padding. The bytes are not hashed again, so each item must already be the
                // digest.
                string value = System.Convert.ToBase64String(rsaCryptoService.SignHash(hashbyte,
                    System.Security.Cryptography.CryptoConfig.MapNameToOID(CONST.HASH_ALGORITHM_SHA256)));
                jArray.Add(value);
            }
            // Replies with the signatures plus the certificate data echoed from the request.
            OpenStandardMessageStreamOut("\"data\":" + jArray.ToString().Replace("\r\n", string.Empty) +
                ",\"certBase64\":\"" + certBase64 + "\",\"certSerial\":\"" + certSerial + "\"", "SUCCESS");
        }

        /// <summary>
        /// Single-hash form of signHash_PdfArray, used for a string data member. The trimmed base64
        /// digest is signed with the store key and the signature is returned as a plain string
        /// member. It catches and maps its own errors with the same user_cancel rule as the
        /// wrappers.
        /// </summary>
        private static void signXMLData(string hashValue)
        {
            try
            {
                getPrivateKey(certBase64);
                // Trim removes surrounding whitespace, so a value ending in a newline still
                // decodes.
                byte[] hashbyte = System.Convert.FromBase64String(hashValue.Trim());
                string value = System.Convert.ToBase64String(rsaCryptoService.SignHash(hashbyte,
                    System.Security.Cryptography.CryptoConfig.MapNameToOID(CONST.HASH_ALGORITHM_SHA256)));
                OpenStandardMessageStreamOut("\"data\":\"" + value + "\",\"certBase64\":\"" + certBase64 + "\",\"certSerial\":\"" + certSerial + "\"", "SUCCESS");
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Cannot find the requested object"))
                    OpenErrorStandardStreamOut("user_cancel", "ERROR");
                else
                    OpenErrorStandardStreamOut("Loi vong tron" + ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// Signs each item's XML with a remote cloud credential instead of a local key. Per item,
        /// after the revocation check, it makes three API calls in order: credential info for the
        /// certificate, authorize with the digest to obtain SAD, and signHash with that SAD. The
        /// returned signature is inserted into the prepared XML, and results are base64 compressed
        /// signed XML in input order. The first failing item sends an error reply and returns, so
        /// the results of earlier items are not sent.
        /// </summary>
        private static void signXmlRegisterCloudCaArray(JArray hashValue)
        {
            try
            {
                JArray jArray = new JArray();
                // One timestamp for the whole batch, reused in every signed file name:
                // ddMMyyHHmmss plus the offset without its colon.
                string dateTimeFolder = DateTime.Now.ToString("ddMMyyHHmmsszzz").Replace(":", "");
                foreach (JToken item in hashValue.Children())
                {
                    // Each item is base64 JSON of an XmlToKhai without any backtick prefix. It
                    // must have IsCloudCa set and carry CloudCa credential data, otherwise the
                    // batch stops.
                    XmlToKhai xmlToKhai = JsonConvert.DeserializeObject<XmlToKhai>(Encoding.UTF8.GetString(Convert.FromBase64String((string)item)));
                    if (xmlToKhai != null && xmlToKhai.IsCloudCa)
                    {
                        string nnTepTam = System.Windows.Forms.Application.StartupPath + "\\ToKhaiHoSoCungNhau " + DateTime.Now.ToString("dd-MM-yy") + "\\";

                        if (!Directory.Exists(nnTepTam))
                        {
                            Directory.CreateDirectory(nnTepTam);
                        }

                        // One GUID per item serves as the document id in both the authorize and
                        // signHash requests and also names the saved file, so both calls refer to
                        // the same document.
                        string docId = Guid.NewGuid().ToString();

                        // Asks the service for the credential's certificate together with
                        // certificate and authorization info.
                        CredentialInfoRequest credentialInfoRequest = new CredentialInfoRequest()
                        {
                            credentialID = xmlToKhai.CloudCa.credentialID,
                            certificates = "single",
                            certInfo = true,
                            authInfo = true
                        };

                        string responseCredentialInfo = RestSharpAPI.CallApiToCloudCa(urlCloudCa, Constant.METHOD_CLOUD_CA_CERT_INFO, xmlToKhai.CloudCa.token, credentialInfoRequest, Method.POST);
                        if (!string.IsNullOrEmpty(responseCredentialInfo))
                        {
                            CredentialInfoResult credentialInfoResult = Newtonsoft.Json.JsonConvert.DeserializeObject<CredentialInfoResult>(responseCredentialInfo);
                            if (credentialInfoResult != null)
                            {
                                string fileNameSigned = nnTepTam + string.Format("{0}_{1}_wxmltokhai.xml", dateTimeFolder, docId);
                                XmlDocument doc = new XmlDocument();
                                doc.PreserveWhitespace = true;
                                doc.LoadXml(Encoding.UTF8.GetString(CompressFile.Decompressbyte(Convert.FromBase64String(xmlToKhai.DataFile))));

                                // The first certificate returned is taken as the signer, both for
                                // building the signature and, through certBase64, for the reply.
                                // The reply therefore carries the certificate of the last item.
                                X509Certificate cert = IvanSign.GetX509Cert(credentialInfoResult.cert.certificates[0]);
                                X509Certificate[] signerCerts = new X509Certificate[] { cert };

                                certBase64 = credentialInfoResult.cert.certificates[0];
                                X509Certificate2 x509Cer = new X509Certificate2(Convert.FromBase64String(certBase64));
                                // Signing time in UTC as yyyyMMddHHmmss, fourteen digits; 09:05:03
                                // UTC gives a value ending in 090503.
                                string timeSigning = DateTime.Now.ToUniversalTime().ToString("yyyyMMddHHmmss");
                                byte[] hashBytes = null;
                                string docLink = null;
                                string xmlSigned = string.Empty;

                                // Kiem tra chung thu co bi thu hoi hay khong.
                                var verifyCerRes = VerifyCert.VerifyCRL(x509Cer);
                                // The result is compared by its string form. Only the value CRL
                                // stops the batch; any other outcome continues signing.
                                if (verifyCerRes.ToString().Equals("CRL"))
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Chứng thư của bạn bị thu hồi.Vui lòng thử lại với chứng thư khác!", "", "SUB", "");
                                    OpenErrorStandardStreamOut("Chứng thư của bạn bị thu hồi.Vui lòng thử lại với chứng thư khác!", "ERROR");

                                    return;
                                }

                                try
                                {
                                    // CreateDigest prepares the signature structure in the
                                    // document, hands back the XML text through xmlSigned and
                                    // returns the digest to be signed remotely. xmlSigned is later
                                    // passed to insertSignature together with the returned
                                    // signature.
                                    hashBytes = IvanSign.CreateDigest(doc, ref xmlSigned, signerCerts, CONST.HASH_ALGORITHM_SHA256, timeSigning, docLink, xmlToKhai.NodeSign);
                                }
                                catch (Exception ex)
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                    OpenErrorStandardStreamOut("Ky XML TKHQ Loi", "ERROR");

                                    return;
                                }

                                if (hashBytes == null)
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Tạo hash lỗi", "", "SUB", "");
                                    OpenErrorStandardStreamOut("Ky XML TKHQ Loi", "ERROR");

                                    return;
                                }

                                Document document = new Document()
                                {
                                    document_id = docId,
                                    document_name = Path.GetFileName(fileNameSigned)
                                };

                                // Authorizes exactly one signature over this document and digest.
                                // The service answers with SAD, which the signHash call presents.
                                CredentialAuthorizeRequest credentialAuthorizeRequest = new CredentialAuthorizeRequest()
                                {
                                    credentialID = xmlToKhai.CloudCa.credentialID,
                                    numSignatures = 1,
                                    documents = new Document[] { document },
                                    hash = new string[] { Convert.ToBase64String(hashBytes) }
                                };

                                string responseCredentialAuthorize = RestSharpAPI.CallApiToCloudCa(urlCloudCa, Constant.METHOD_CLOUD_CA_AUTHORIZE, xmlToKhai.CloudCa.token, credentialAuthorizeRequest, Method.POST);
                                if (!string.IsNullOrEmpty(responseCredentialAuthorize))
                                {
                                    CredentialAuthorizeResult credentialAuthorizeResult = JsonConvert.DeserializeObject<CredentialAuthorizeResult>(responseCredentialAuthorize);
                                    if (credentialAuthorizeResult != null)
                                    {

                                        // Repeats the same document and digest together with the
                                        // SAD; hashAlgo and signAlgo are sent as OID constants
                                        // from CONST.
                                        SignHashRequest signHashRequest = new SignHashRequest()
                                        {
                                            credentialID = xmlToKhai.CloudCa.credentialID,
                                            SAD = credentialAuthorizeResult.SAD,
                                            documents = new Document[] { document },
                                            hash = new string[] { Convert.ToBase64String(hashBytes) },
                                            hashAlgo = CONST.OID_NIST_SHA256,
                                            signAlgo = CONST.OID_RSA_RSA
                                        };
                                        string responseCredentialSignHash = RestSharpAPI.CallApiToCloudCa(urlCloudCa, Constant.METHOD_CLOUD_CA_SIGN_HASH, xmlToKhai.CloudCa.token, signHashRequest, Method.POST);
                                        if (!string.IsNullOrEmpty(responseCredentialSignHash))
                                        {
                                            SignHashResult signHashResult = JsonConvert.DeserializeObject<SignHashResult>(responseCredentialSignHash);
                                            if (signHashResult != null)
                                            {
                                                // Only the first signature is used, since exactly
                                                // one hash was sent. insertSignature returns the
                                                // final XML bytes.
                                                byte[] signedRes = IvanSign.insertSignature(xmlSigned, signHashResult.signatures[0]);
                                                // A local copy goes to the day folder as
                                                // batchtime_GUID_wxmltokhai.xml before the
                                                // compressed result is added to the reply.
                                                File.WriteAllBytes(fileNameSigned, signedRes);
                                                string compressString = Convert.ToBase64String(CompressFile.Compressbyte(signedRes));
                                                jArray.Add(compressString);
                                            }
                                        }
                                        else
                                        {
                                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, "SignHash request return null", "", "SUB", "");
                                            OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                                            return;
                                        }
                                    }
                                    else
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "CredentialAuthorize request return null", "", "SUB", "");
                                        OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                                        return;
                                    }
                                }
                                else
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "CredentialAuthorize request return null", "", "SUB", "");
                                    OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                                    return;
                                }

                            }
                            else
                            {
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Deserialize responseCredentialInfo is null", "", "SUB", "");
                                OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                                return;
                            }
                        }
                        else
                        {
                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, "responseCredentialInfo is null", "", "SUB", "");
                            OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                            return;
                        }
                    }
                    else
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Deserialize xmlToKhai is null", "", "SUB", "");
                        OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                        return;
                    }
                }
                // Sent after the loop completes. certBase64 then holds the certificate of the last
                // item, or its earlier value for an empty batch.
                OpenStandardMessageStreamOut("\"data\":" + jArray.ToString().Replace("\r\n", string.Empty) +
                    ",\"certBase64\":\"" + certBase64 + "\",\"certSerial\":\"" + certSerial + "\"", "SUCCESS");
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                // Rethrown to signRegisterCloudCaWithJArray, which turns it into the reply.
                throw ex;
            }
        }

        /// <summary>
        /// Builds and submits a dossier signed entirely with a cloud credential, in two phases.
        /// First it collects items: a TYPE_SIGN_JSON_XML item supplies the credential, and XML and
        /// PDF items are downloaded as base64 file entries. In the same phase Word and Excel items
        /// are rejected, and a TYPE_INFO_XML_TO_CHUC item supplies ThongTinToChuc. Then it hashes
        /// every entry, authorizes and signs all hashes in one batch and inserts each signature.
        /// Finally it wraps the updated entries into the dossier, which gets its own authorize and
        /// signHash round before it is saved and submitted.
        /// </summary>
        private static void signRecordUsingCloudCaArray(JArray hashValue)
        {
            try
            {
                JArray jArray = new JArray();
                // Batch timestamp used in every file name of this run.
                string dateTimeFolder = DateTime.Now.ToString("ddMMyyHHmmsszzz").Replace(":", "");
                string docIdExt = string.Empty;

                string nnTepTam = System.Windows.Forms.Application.StartupPath + "\\ToKhaiHoSoCungNhau " + DateTime.Now.ToString("dd-MM-yy") + "\\";

                if (!Directory.Exists(nnTepTam))
                {
                    Directory.CreateDirectory(nnTepTam);
                }
                // Local path of the signed dossier; its file name also names the dossier document
                // in the cloud requests.
                string strHoSoToSaveBH = nnTepTam + string.Format("{0}_{1}_HoSo.xml", "KYTKHSCNA", dateTimeFolder);

                List<BaoHiemDienTuThongTinHoSoFileToKhai> lstFileToKhai = new List<BaoHiemDienTuThongTinHoSoFileToKhai>();
                ThongTinToChuc thongtinToChuc = new ThongTinToChuc();
                // Stays null unless a TYPE_SIGN_JSON_XML item is present. Without it, nothing is
                // signed and the batch ends with an error.
                CloudCa cloudCa = null;
                // Receives the service's answer from client.Process at the end of the second
                // phase.
                object[] RetValues = null;

                foreach (JToken item in hashValue.Children())
                {
                    string arrayItem = (string)item;

                    string[] arrayNodeForSign = arrayItem.Split(new Char[] { '`' });

                    // A fresh GUID per item; only XML entries use it, in their file name.
                    docIdExt = Guid.NewGuid().ToString();

                    string typeSign = arrayNodeForSign[0];

                    switch (typeSign)
                    {
                        // This item carries no file, only the CloudCa credential and token used
                        // for every remote call. With several such items, the last one wins.
                        case Constant.TYPE_SIGN_JSON_XML:
                            XmlToKhai xmlToKhai = JsonConvert.DeserializeObject<XmlToKhai>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));
                            cloudCa = xmlToKhai.CloudCa;
                            break;

                        case Constant.TYPE_SIGN_XML:
                            xmlToKhai = JsonConvert.DeserializeObject<XmlToKhai>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));
                            string responseCalHTTPgetTKhai = RestSharpAPI.CallAPIUsingRestSharp(xmlToKhai.BaseUrl, xmlToKhai.Resource, xmlToKhai.Token, xmlToKhai.DuongDan, Method.POST);
                            if (!string.IsNullOrEmpty(responseCalHTTPgetTKhai))
                            {
                                BaoHiemDienTuThongTinHoSoFileToKhai baoHiemDienTuThongTinHoSoFileToKhai = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                baoHiemDienTuThongTinHoSoFileToKhai.LoaiFile = xmlToKhai.LoaiFile;
                                baoHiemDienTuThongTinHoSoFileToKhai.MaToKhai = xmlToKhai.MaToKhai;
                                baoHiemDienTuThongTinHoSoFileToKhai.MoTaToKhai = xmlToKhai.TenToKhai;
                                // Named GUID_batchtime_wxmltokhai.xml. DoDaiFile starts as 0 and
                                // NoiDungFile holds the downloaded base64 as is; both are replaced
                                // after signing.
                                baoHiemDienTuThongTinHoSoFileToKhai.TenFile = string.Format("{0}_{1}_wxmltokhai.xml", docIdExt, dateTimeFolder);
                                baoHiemDienTuThongTinHoSoFileToKhai.DoDaiFile = "0";
                                baoHiemDienTuThongTinHoSoFileToKhai.NoiDungFile = responseCalHTTPgetTKhai;
                                lstFileToKhai.Add(baoHiemDienTuThongTinHoSoFileToKhai);
                            }
                            else
                            {
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Lay dt ky file xml khong duoc", "", "SUB", "");
                                OpenErrorStandardStreamOut("Lay dt ky file xml khong duoc", "ERROR");
                                return;
                            }
                            break;

                        case Constant.TYPE_SIGN_PDF:
                            ChungTuDinhKem pdfToKhai = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));

                            string responsePdf = RestSharpAPI.CallAPIUsingRestSharp(pdfToKhai.BaseUrl, pdfToKhai.Resource, pdfToKhai.Token, pdfToKhai.DuongDan, Method.POST);
                            if (!string.IsNullOrEmpty(responsePdf))
                            {
                                BaoHiemDienTuThongTinHoSoFileToKhai baoHiemDienTuThongTinHoSoFileToKhai = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                baoHiemDienTuThongTinHoSoFileToKhai.LoaiFile = pdfToKhai.LoaiFile;
                                baoHiemDienTuThongTinHoSoFileToKhai.MaToKhai = pdfToKhai.MaToKhai;
                                baoHiemDienTuThongTinHoSoFileToKhai.MoTaToKhai = pdfToKhai.TenToKhai;
                                // PDF entries get another fresh GUID in their name, and their
                                // length placeholder is replaced after signing, as for XML.
                                baoHiemDienTuThongTinHoSoFileToKhai.TenFile = string.Format("{0}_{1}.pdf", Guid.NewGuid().ToString(), dateTimeFolder);
                                baoHiemDienTuThongTinHoSoFileToKhai.DoDaiFile = "0";
                                baoHiemDienTuThongTinHoSoFileToKhai.NoiDungFile = responsePdf;
                                lstFileToKhai.Add(baoHiemDienTuThongTinHoSoFileToKhai);
                            }
                            else
                            {
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "File PDF không tồn tại trên máy", "", "SUB", "");
                                OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                return;
                            }
                            break;

                        case Constant.TYPE_SIGN_WORD:
                        case Constant.TYPE_SIGN_EXCEL:
                            // Word and Excel items end the batch right here. The Office branch of
                            // the hash phase runs only for entries whose descriptor LoaiFile names
                            // those types.
                            OpenErrorStandardStreamOut("Ky Doc Failed", "ERROR");
                            return;

                        case Constant.TYPE_INFO_XML_TO_CHUC:
                            // Provides tax_code and ten_to_chuc for the PDF hash, node_ky for the
                            // dossier signature, and the credentials and content for submission.
                            // An empty ThongTinToChuc is used if none is sent.
                            thongtinToChuc = JsonConvert.DeserializeObject<ThongTinToChuc>(Encoding.UTF8.GetString(Convert.FromBase64String(arrayNodeForSign[1])));
                            break;
                    }
                }

                // Both at least one file entry and a credential are required before any remote
                // call is made.
                if (lstFileToKhai.Count > 0 && cloudCa != null)
                {
                    CredentialInfoRequest credentialInfoRequest = new CredentialInfoRequest()
                    {
                        credentialID = cloudCa.credentialID,
                        certificates = "single",
                        certInfo = true,
                        authInfo = true
                    };
                    string responseCredentialInfo = RestSharpAPI.CallApiToCloudCa(urlCloudCa, Constant.METHOD_CLOUD_CA_CERT_INFO, cloudCa.token, credentialInfoRequest, Method.POST);
                    if (!string.IsNullOrEmpty(responseCredentialInfo))
                    {
                        CredentialInfoResult credentialInfoResult = Newtonsoft.Json.JsonConvert.DeserializeObject<CredentialInfoResult>(responseCredentialInfo);
                        if (credentialInfoResult != null)
                        {
                            // Base64 of the first certificate the service returns; it is the
                            // signer for every entry and for the dossier.
                            string certCloudCa = credentialInfoResult.cert.certificates[0];
                            List<Document> lstDocument = new List<Document>();
                            List<HashObject> lstHashObj = new List<HashObject>();
                            X509Certificate cert = IvanSign.GetX509Cert(credentialInfoResult.cert.certificates[0]);
                            X509Certificate[] signerCerts = new X509Certificate[] { cert };
                            // No signing location is passed to CreateDigest, either for the
                            // entries or for the dossier.
                            string locationSign = null;

                            // Hash phase: every entry whose LoaiFile is handled here adds one
                            // Document and one HashObject at the same position. The later
                            // signature indexes line up with lstFileToKhai only if every entry has
                            // a handled LoaiFile, because the default branch adds neither.
                            foreach (var item in lstFileToKhai)
                            {
                                Document document = new Document();
                                string docId = Guid.NewGuid().ToString();
                                byte[] hashBytes = null;
                                int numberSignature = 1;

                                string loaiFileKy = item.LoaiFile;
                                // Dispatches on the entry's LoaiFile from its descriptor, not on
                                // the item type field used in the collection loop.
                                switch (loaiFileKy)
                                {
                                    case Constant.TYPE_SIGN_XML:
                                        try
                                        {
                                            HashObject hash = new HashObject();

                                            string fileContent = Encoding.UTF8.GetString(Convert.FromBase64String(item.NoiDungFile));
                                            XmlDocument doc = new XmlDocument();
                                            doc.PreserveWhitespace = false;
                                            doc.LoadXml(fileContent);
                                            doc.PreserveWhitespace = true;
                                            string xmlCompressSigned = string.Empty;

                                            // Entries are signed at the fixed node
                                            // Constant.paramNodeSign, while the dossier later uses
                                            // node_ky. An empty digest stops the batch; a null one
                                            // throws on Length and is caught below with the same
                                            // reply.
                                            hashBytes = IvanSign.CreateDigest(doc, ref xmlCompressSigned, signerCerts, CONST.HASH_ALGORITHM_SHA256, DateTime.Now.ToUniversalTime().ToString("yyyyMMddHHmmss"), locationSign, Constant.paramNodeSign);
                                            if (hashBytes.Length != 0)
                                            {
                                                // The prepared XML is kept in the HashObject so the
                                                // signature can be inserted after the remote call.
                                                hash.XmlSigned = xmlCompressSigned;
                                                hash.HashValue = Convert.ToBase64String(hashBytes);
                                                document.document_id = docId;
                                                document.document_name = item.TenFile;
                                                lstDocument.Add(document);
                                                lstHashObj.Add(hash);
                                            }
                                            else
                                            {
                                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Tạo hash lỗi", item.TenFile, "SUB", "");
                                                OpenErrorStandardStreamOut("Ky XML TKHQ Loi", "ERROR");
                                                return;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                            OpenErrorStandardStreamOut("Ky XML TKHQ Loi", "ERROR");
                                            return;
                                        }
                                        break;
                                    case Constant.TYPE_SIGN_PDF:
                                        try
                                        {
                                            // The PDF is written to disk only to count its pages;
                                            // CreateHash itself receives the bytes.
                                            string filePDF = nnTepTam + string.Format("{0}_{1}.pdf", docId, dateTimeFolder);
                                            File.WriteAllBytes(filePDF, Convert.FromBase64String(item.NoiDungFile));
                                            PdfReader readerPdf = new PdfReader(filePDF);
                                            int n = readerPdf.NumberOfPages;
                                            readerPdf.Close();
                                            // Places a 200 by 60 signature box at position 0,0 on
                                            // page n, the page count read above, with the signer
                                            // and date labels set and an empty reason and
                                            // location.
                                            var si = new SignatureInfo();
                                            si.visibleX = 0;
                                            si.visibleY = 0;
                                            si.visibleWidth = 200;
                                            si.visibleHeight = 60;
                                            si.pageNum = n;
                                            si.reason = "";
                                            si.location = "";
                                            si.signerLabel = "Chu ky";
                                            si.signDateLabel = "Ngay ky";
                                            // CreateHash prepares the PDF for signing with the
                                            // cloud certificate, tax_code and ten_to_chuc from
                                            // ThongTinToChuc, and the current time. It returns the
                                            // digest in a HashObject, and docId goes along as an
                                            // identifier.
                                            HashObject hashObj = PdfSigner.CreateHash(Convert.FromBase64String(item.NoiDungFile),
                                                certCloudCa, si, thongtinToChuc.tax_code, DateTime.Now, thongtinToChuc.ten_to_chuc, CONST.HASH_ALGORITHM_SHA256, docId);
                                            document.document_id = docId;
                                            document.document_name = item.TenFile;
                                            lstDocument.Add(document);
                                            lstHashObj.Add(hashObj);
                                        }
                                        catch (Exception ex)
                                        {
                                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                            OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                            return;
                                        }
                                        break;
                                    case Constant.TYPE_SIGN_WORD:
                                    case Constant.TYPE_SIGN_EXCEL:
                                        try
                                        {
                                            string strDocPhamLuat = nnTepTam + string.Format("{0}_{1}.{2}", docId, dateTimeFolder, item.LoaiFile);

                                            // Remote Office signing needs these two files in the
                                            // javascript folder beside the executable. If either
                                            // is absent, the batch stops before anything is
                                            // written.
                                            string signOffice = System.Windows.Forms.Application.StartupPath + @"\javascript\SelviTo.sig";
                                            string progSignOffice = System.Windows.Forms.Application.StartupPath + @"\javascript\Via_SigningOffice.exe";

                                            if (!File.Exists(signOffice) || !File.Exists(progSignOffice))
                                            {
                                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "File SelviTo.sig hoac Via_SigningOffice.exe không tồn tại trên máy", "", "SUB", "");
                                                OpenErrorStandardStreamOut("Loi goi Ky   Gui To Khai", "ERROR");
                                                return;
                                            }

                                            File.WriteAllBytes(strDocPhamLuat, Convert.FromBase64String(item.NoiDungFile));

                                            // HashFile returns a HashObject whose HashValue is
                                            // sent for signing and whose FilePath is completed
                                            // later. A null object or a null HashValue stops the
                                            // batch.
                                            HashObject hashObj = OfficeRemoteSigning.HashFile(certCloudCa, strDocPhamLuat, null, signOffice, CONST.HASH_ALGORITHM_SHA256);
                                            if (hashObj != null && hashObj.HashValue != null)
                                            {
                                                document.document_id = docId;
                                                document.document_name = item.TenFile;
                                                lstDocument.Add(document);
                                                lstHashObj.Add(hashObj);
                                                File.WriteAllText("size.txt", hashObj.HashValue.Length.ToString());
                                            }
                                            else
                                            {
                                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "", "", "SUB", "");
                                                OpenErrorStandardStreamOut("Loi goi Ky   Gui To Khai", "ERROR");
                                                return;
                                            }

                                            numberSignature++;

                                        }
                                        catch (Exception ex)
                                        {
                                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                            OpenErrorStandardStreamOut("Loi goi Ky   Gui To Khai", "ERROR");
                                            return;
                                        }
                                        break;
                                    default:
                                        break;
                                }

                            }

                            // One authorize call covers all entries: numSignatures equals the
                            // number of documents, and the hashes are listed in the same order.
                            CredentialAuthorizeRequest credentialAuthorizeRequest = new CredentialAuthorizeRequest()
                            {
                                credentialID = cloudCa.credentialID,
                                numSignatures = lstDocument.Count,
                                documents = lstDocument.ToArray(),
                                hash = lstHashObj.Select(c => c.HashValue).ToArray()
                            };

                            string responseCredentialAuthorize = RestSharpAPI.CallApiToCloudCa(urlCloudCa, Constant.METHOD_CLOUD_CA_AUTHORIZE, cloudCa.token, credentialAuthorizeRequest, Method.POST);
                            if (!string.IsNullOrEmpty(responseCredentialAuthorize))
                            {

                                CredentialAuthorizeResult credentialAuthorizeResult = JsonConvert.DeserializeObject<CredentialAuthorizeResult>(responseCredentialAuthorize);
                                if (credentialAuthorizeResult != null)
                                {

                                    // signHash repeats the same documents and hashes together with
                                    // the SAD, and the signatures come back in that order.
                                    SignHashRequest signHashRequest = new SignHashRequest()
                                    {
                                        credentialID = cloudCa.credentialID,
                                        SAD = credentialAuthorizeResult.SAD,
                                        documents = lstDocument.ToArray(),
                                        hash = lstHashObj.Select(c => c.HashValue).ToArray(),
                                        hashAlgo = CONST.OID_NIST_SHA256,
                                        signAlgo = CONST.OID_RSA_RSA
                                    };
                                    string responseCredentialSignHash = RestSharpAPI.CallApiToCloudCa(urlCloudCa, Constant.METHOD_CLOUD_CA_SIGN_HASH, cloudCa.token, signHashRequest, Method.POST);
                                    if (!string.IsNullOrEmpty(responseCredentialSignHash))
                                    {
                                        SignHashResult signHashResult = JsonConvert.DeserializeObject<SignHashResult>(responseCredentialSignHash);
                                        if (signHashResult != null)
                                        {
                                            // Insertion phase: the two counters move together, one
                                            // step per entry, so entry i receives signature i and
                                            // the prepared data in HashObject i. For entries [XML,
                                            // PDF], index 0 pairs the XML with the first signature
                                            // and index 1 pairs the PDF with the second.
                                            HashObject[] hashObjResult = lstHashObj.ToArray();
                                            int positionTKhai = 0;
                                            int positionDocument = 0;
                                            foreach (var item in lstFileToKhai)
                                            {
                                                if (item.LoaiFile == Constant.TYPE_SIGN_XML)
                                                {
                                                    try
                                                    {
                                                        // Inserts the signature into the XML prepared in the
                                                        // hash phase and replaces the placeholder length and
                                                        // content with the signed bytes.
                                                        byte[] dataSigned = IvanSign.insertSignature(hashObjResult[positionTKhai].XmlSigned, signHashResult.signatures[positionDocument]);
                                                        item.DoDaiFile = dataSigned.Length.ToString();
                                                        item.NoiDungFile = Convert.ToBase64String(dataSigned);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                                        OpenErrorStandardStreamOut("Ky XML TKHQ Loi", "ERROR");
                                                        return;
                                                    }

                                                }
                                                if (item.LoaiFile == Constant.TYPE_SIGN_PDF)
                                                {
                                                    try
                                                    {
                                                        // Output path for the signed PDF, built from the
                                                        // HashObject's RandomID and the batch time, with no
                                                        // extension.
                                                        string filePDF = nnTepTam + string.Format("{0}_{1}", hashObjResult[positionTKhai].RandomID, dateTimeFolder);
                                                        // InsertSignature completes the PDF prepared by
                                                        // CreateHash, found by RandomID, using the decoded
                                                        // signature. The result is saved, then read back to
                                                        // update the entry.
                                                        PdfSigner.InsertSignature(hashObjResult[positionTKhai].RandomID,
                                                               Convert.FromBase64String(signHashResult.signatures[positionDocument])).SaveToDisk(filePDF);
                                                        if (File.Exists(filePDF))
                                                        {
                                                            byte[] fileContent = File.ReadAllBytes(filePDF);
                                                            item.DoDaiFile = fileContent.Length.ToString();
                                                            item.NoiDungFile = Convert.ToBase64String(fileContent);
                                                        }
                                                        else
                                                        {
                                                            OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                                            return;
                                                        }

                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                                        OpenErrorStandardStreamOut("Ky Pdf Failed", "ERROR");
                                                        return;
                                                    }

                                                }

                                                if (item.LoaiFile == Constant.TYPE_SIGN_WORD || item.LoaiFile == Constant.TYPE_SIGN_EXCEL)
                                                {
                                                    try
                                                    {
                                                        // SignFile completes the prepared Office file at the
                                                        // HashObject's FilePath. The file is then made
                                                        // read-only, and its bytes replace the entry's
                                                        // content.
                                                        bool status = OfficeRemoteSigning.SignFile(hashObjResult[positionTKhai], certCloudCa,
                                                            signHashResult.signatures[positionDocument], CONST.HASH_ALGORITHM_SHA256);
                                                        if (status && File.Exists(hashObjResult[positionTKhai].FilePath))
                                                        {
                                                            File.SetAttributes(hashObjResult[positionTKhai].FilePath, FileAttributes.ReadOnly);
                                                            byte[] fileContent = File.ReadAllBytes(hashObjResult[positionTKhai].FilePath);
                                                            item.DoDaiFile = fileContent.Length.ToString();
                                                            item.NoiDungFile = Convert.ToBase64String(fileContent);
                                                        }
                                                        else
                                                        {
                                                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Ky doc khong duoc", "", "SUB", "");
                                                            OpenErrorStandardStreamOut("Loi goi Ky   Gui To Khai", "ERROR");
                                                            return;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                                        OpenErrorStandardStreamOut("Loi goi Ky   Gui To Khai", "ERROR");
                                                        return;
                                                    }
                                                }
                                                positionTKhai++;
                                                positionDocument++;
                                            }

                                            // Wraps the entries, which now hold signed content and
                                            // real lengths, into the dossier XML.
                                            byte[] fileHoSoByte = IvanSign.GetHoSoIVAN(lstFileToKhai, thongtinToChuc);
                                            XmlDocument doc = new XmlDocument();
                                            doc.PreserveWhitespace = false;
                                            doc.LoadXml(Encoding.UTF8.GetString(fileHoSoByte));
                                            doc.PreserveWhitespace = true;
                                            string xmlCompressSigned = string.Empty;

                                            // The dossier digest is prepared at
                                            // ThongTinToChuc.node_ky; a null result stops the
                                            // batch.
                                            byte[] hashHoSo = IvanSign.CreateDigest(doc, ref xmlCompressSigned, signerCerts, CONST.HASH_ALGORITHM_SHA256, DateTime.Now.ToUniversalTime().ToString("yyyyMMddHHmmss"), locationSign, thongtinToChuc.node_ky);

                                            if (hashHoSo == null)
                                            {
                                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Tạo hash lỗi", "", "SUB", "");
                                                OpenErrorStandardStreamOut("Loi goi Ky   Gui To Khai", "ERROR");

                                                return;
                                            }
                                            // The dossier is a separate remote document, named
                                            // after the local dossier file and given its own GUID.
                                            Document docHoSo = new Document()
                                            {
                                                document_id = Guid.NewGuid().ToString(),
                                                document_name = Path.GetFileName(strHoSoToSaveBH)
                                            };

                                            // Second authorize round: the SAD from the batch
                                            // authorization is not reused, and this request
                                            // authorizes one signature over the dossier digest.
                                            CredentialAuthorizeRequest credentialAuthorizeRequestHoSo = new CredentialAuthorizeRequest()
                                            {
                                                credentialID = cloudCa.credentialID,
                                                numSignatures = 1,
                                                documents = new Document[] { docHoSo },
                                                hash = new string[] { Convert.ToBase64String(hashHoSo) }
                                            };
                                            string responseCredentialAuthorizeHoSo = RestSharpAPI.CallApiToCloudCa(urlCloudCa, Constant.METHOD_CLOUD_CA_AUTHORIZE, cloudCa.token, credentialAuthorizeRequestHoSo, Method.POST);
                                            if (!string.IsNullOrEmpty(responseCredentialAuthorizeHoSo))
                                            {
                                                CredentialAuthorizeResult credentialAuthorizeResultHoSo = JsonConvert.DeserializeObject<CredentialAuthorizeResult>(responseCredentialAuthorizeHoSo);
                                                if (credentialAuthorizeResultHoSo != null)
                                                {

                                                    SignHashRequest signHashRequestHoSo = new SignHashRequest()
                                                    {
                                                        credentialID = cloudCa.credentialID,
                                                        SAD = credentialAuthorizeResultHoSo.SAD,
                                                        documents = new Document[] { docHoSo },
                                                        hash = new string[] { Convert.ToBase64String(hashHoSo) },
                                                        hashAlgo = CONST.OID_NIST_SHA256,
                                                        signAlgo = CONST.OID_RSA_RSA
                                                    };
                                                    string responseCredentialSignHashHoSo = RestSharpAPI.CallApiToCloudCa(urlCloudCa, Constant.METHOD_CLOUD_CA_SIGN_HASH, cloudCa.token, signHashRequestHoSo, Method.POST);
                                                    if (!string.IsNullOrEmpty(responseCredentialSignHashHoSo))
                                                    {
                                                        SignHashResult signHashResultHoSo = JsonConvert.DeserializeObject<SignHashResult>(responseCredentialSignHashHoSo);
                                                        if (signHashResultHoSo != null)
                                                        {
                                                            // The final dossier bytes are saved locally, then
                                                            // sent compressed to the service.
                                                            byte[] signedRes = IvanSign.insertSignature(xmlCompressSigned, signHashResultHoSo.signatures[0]);
                                                            File.WriteAllBytes(strHoSoToSaveBH, signedRes);

                                                            // Message content is built from ThongTinToChuc, as
                                                            // in signXml_PdfArray.
                                                            string msgContent = IvanSign.TaoGiaoDichToKhai(thongtinToChuc);

                                                            try
                                                            {
                                                                // Same submission as for the store-signed dossier,
                                                                // with credentials taken from ThongTinToChuc.
                                                                client.Process(CONST.TYPE_WS_PROCESS,
                                                                                        thongtinToChuc.username,
                                                                                        thongtinToChuc.password,
                                                                                        CONST.MSGTYPE_MSG_TOKHAI_BH,
                                                                                        CONST.MSG_TOKHAI_BH,
                                                                                        msgContent,
                                                                                        CompressFile.Compressbyte(signedRes),
                                                                                        ref RetValues);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                                                                OpenErrorStandardStreamOut("Gui Tờ khai lỗi service", "ERROR");
                                                                return;
                                                            }

                                                            if (RetValues != null)
                                                            {
                                                                // The first return value becomes the only element of
                                                                // the reply data.
                                                                jArray.Add(RetValues[0].ToString());
                                                            }
                                                            else
                                                            {
                                                                jArray.Add("{\"Message\":;\"Server loi khong tra gd\"}");
                                                                OpenErrorStandardStreamOut("Gui Tờ khai lỗi service", "ERROR");
                                                                return;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "SignHash request return null", "", "SUB", "");
                                                        OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");
                                                        return;
                                                    }
                                                }
                                                else
                                                {
                                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "CredentialAuthorize request return null", "", "SUB", "");
                                                    OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "CredentialAuthorize request return null", "", "SUB", "");
                                                OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");
                                                return;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "SignHash request return null", "", "SUB", "");
                                        OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                                        return;
                                    }
                                }
                                else
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "CredentialAuthorize request return null", "", "SUB", "");
                                    OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");
                                    return;
                                }
                            }
                            else
                            {
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, "CredentialAuthorize request return null", "", "SUB", "");
                                OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                                return;
                            }
                        }
                        else
                        {
                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Deserialize responseCredentialInfo is null", "", "SUB", "");
                            OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                            return;
                        }
                    }
                    else
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "responseCredentialInfo is null", "", "SUB", "");
                        OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                        return;
                    }
                }
                else
                {
                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "lstFileToKhai is empty or cloudCa is null", "", "SUB", "");
                    OpenErrorStandardStreamOut("Ky Register cach 2 trả về null", "ERROR");

                    return;
                }
                // This reply carries data and certSerial but no certBase64.
                OpenStandardMessageStreamOut("\"data\":" + jArray.ToString().Replace("\r\n", string.Empty) +
                    ",\"certSerial\":\"" + certSerial + "\"", "SUCCESS");
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "SUB", "");
                // Rethrown to signRecordCloudCaWithJArray, which maps it into the reply.
                throw ex;
            }
        }
    }
}
