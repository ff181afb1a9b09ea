/*
 * Shared xUnit collection fixture that sets up what the program tests need. It provides an Xvfb
 * display, a test token made by a shell script in a certificate store of its own, a second token
 * for the cloud side, sample documents in a folder, and a services stub process that serves them.
 * Start launches each child process with that store, the display and a Mono path setting. Sign
 * runs softoken_signing.exe with one base64 JSON argument and parses its output. Parallel tests
 * are turned off for the whole assembly because all tests share the display, the store and the
 * stub's port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Core.SignServer.Tests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoftokenSigning.Tests
{
    /// <summary>
    /// The built programs in bin/, one Xvfb display for them all, a test token in a certificate store
    /// of the tests' own, and the service stand-ins serving a folder of test documents.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Walks up from the test output folder to the folder that holds SoftokenSigning.slnx.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Bin = Path.Combine(Root, "bin");
        /// <summary>
        /// Each of these fields gets a fresh folder under the temp path for each fixture instance.
        /// </summary>
        public readonly string StoreHome = NewFolder();
        public readonly string FilesDir = NewFolder();
        public readonly string CloudDir = NewFolder();
        public readonly string CertBase64;
        public readonly X509Certificate2 Cert;
        public readonly X509Certificate2 CloudCert;
        /// <summary>
        /// Stays null until Xvfb reports its number, so the Xvfb process itself is started without
        /// a DISPLAY.
        /// </summary>
        private readonly string display;
        private readonly Process xvfb;
        private readonly Process services;

        public ProgramFixture()
        {
            // -displayfd 1 makes Xvfb write the display number it chose to its stdout once it is
            // ready, so the ReadLine below waits for that.
            xvfb = Start("Xvfb", "-displayfd 1 -noreset -nolisten tcp -screen 0 1024x768x24", null);
            display = ":" + xvfb.StandardOutput.ReadLine();
            string script = Path.Combine(Root, "stubs", "make-test-token.sh");
            // The script's stdout is the base64 certificate of the token it made. Reading to the
            // end waits for the script to finish. The token lands in StoreHome through Start's
            // environment.
            CertBase64 = Start("bash", $"\"{script}\" \"{NewFolder()}\"", null).StandardOutput.ReadToEnd().Trim();
            Cert = new X509Certificate2(Convert.FromBase64String(CertBase64));
            // Run into CloudDir with a separate store home, so the cloud certificate stays out of
            // the store that the picker and the local token use. The script leaves token.cer and
            // token.pfx in CloudDir.
            Start("bash", $"\"{script}\" \"{CloudDir}\"", null, NewFolder()).WaitForExit();
            CloudCert = new X509Certificate2(Path.Combine(CloudDir, "token.cer"));

            // Served under the name tk.xml, which ServiceJobsTests requests by path.
            File.WriteAllText(Path.Combine(FilesDir, "tk.xml"), "<ToKhai><NoiDung><MaSoThue>0101234567</MaSoThue><Ky>01/2026</Ky></NoiDung></ToKhai>");
            File.WriteAllBytes(Path.Combine(FilesDir, "a.pdf"), TestFiles.MakePdf());
            File.Copy(TestFiles.MakeDocx(), Path.Combine(FilesDir, "a.docx"));

            services = Start("mono", $"services-stub.exe --files \"{FilesDir}\" --doc-token doctok --pfx \"{Path.Combine(CloudDir, "token.pfx")}\" --pfx-password test --credential cred1 --cloud-token cloudtok",
                AppDomain.CurrentDomain.BaseDirectory);
            // Blocks until the stub prints "ready", so no test sends a request before it listens.
            Assert.Equal("ready", services.StandardOutput.ReadLine());
        }

        /// <summary>Starts a program with this fixture's certificate store (or the one given).</summary>
        public Process Start(string fileName, string arguments, string workingDirectory, string storeHome = null)
        {
            // Stdin and stdout are redirected so tests can frame input and read replies. Stderr is
            // not redirected.
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? Bin,
            };
            // Points the child's XDG config folder at the fixture's store folder, so the child
            // uses that folder rather than the user's own config folder.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = storeHome ?? StoreHome;
            // Makes Mono treat file paths without regard to case or slash direction.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (display != null)
            {
                info.EnvironmentVariables["DISPLAY"] = display;
            }
            return Process.Start(info);
        }

        /// <summary>Runs softoken_signing.exe on the display with the request as its one base64 argument; returns the reply.</summary>
        public JObject Sign(object request)
        {
            // The whole request is serialized to JSON and sent as one UTF-8, base64-encoded
            // argument.
            string argument = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)));
            Process process = Start("mono", "softoken_signing.exe " + argument, null);
            // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
            // child.
            string reply = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return JObject.Parse(reply);
        }

        public static string Base64Json(object value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));

        /// <summary>
        /// Describes a document that the stub serves from FilesDir by path. MaToKhai is "PL_" plus
        /// the file type.
        /// </summary>
        public object Document(string path, string loaiFile) => new
        {
            BaseUrl = "http://127.0.0.1:8734/", Resource = "documents", Token = "doctok", DuongDan = path,
            MaSoThue = "0101234567", TenCongTy = "Công ty A", LoaiFile = loaiFile, MaToKhai = "PL_" + loaiFile, TenToKhai = "Phụ lục",
        };

        /// <summary>
        /// Organisation details sent as the info_xml entry of the dossier jobs.
        /// </summary>
        public static readonly object Organisation = new { node_ky = "CKy_HoSo", node_start = "NoiDungHoSo", username = "u1", password = "p1", tax_code = "0101234567", ten_to_chuc = "Công ty A" };

        public void Dispose()
        {
            // Kills only the two long-running processes; the temp folders are left behind.
            services.Kill();
            xvfb.Kill();
        }

        private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Moves up one level per call by trimming a trailing separator and taking the parent
        /// folder.
        /// </summary>
        private static string FindRoot(string folder) =>
            File.Exists(Path.Combine(folder, "SoftokenSigning.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// Test classes marked [Collection("programs")] share this one fixture instance.
    /// </summary>
    [CollectionDefinition("programs")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
