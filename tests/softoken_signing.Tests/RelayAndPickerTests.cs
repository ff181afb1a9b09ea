/*
 * Exercises the two ways into invoice_softoken_sign.exe, plus the certificate picker. One way
 * frames JSON on stdin and stdout with a 4-byte length prefix; the other passes a single base64
 * command-line argument and reads a base64 reply. The picker is the window that
 * softoken_signing.exe opens on the fixture's Xvfb display, and the test drives it with xdotool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoftokenSigning.Tests
{
    /// <summary>The browser's way in: the relay with softoken_signing.exe beside it, and the certificate picker.</summary>
    [Collection("programs")]
    public class RelayAndPickerTests
    {
        /// <summary>
        /// A getVersion request; its nonce "r1" must come back in the reply.
        /// </summary>
        private const string VersionRequest = "{\"action\":\"getVersion\",\"nonce\":\"r1\",\"typeToken\":\"GET_VERSION_SIGN\"}";
        private readonly ProgramFixture programs;

        public RelayAndPickerTests(ProgramFixture programs)
        {
            this.programs = programs;
        }

        [Fact]
        public void Relay_FramedRequest_GetsFramedReply()
        {
            Process relay = programs.Start("mono", "invoice_softoken_sign.exe", null);
            byte[] request = Encoding.UTF8.GetBytes(VersionRequest);
            Stream stdin = relay.StandardInput.BaseStream;
            // The length prefix is 4 bytes in the machine's byte order, as BitConverter gives it.
            stdin.Write(BitConverter.GetBytes(request.Length), 0, 4);
            stdin.Write(request, 0, request.Length);
            // Closing stdin tells the relay that no more messages follow.
            stdin.Close();
            var output = new MemoryStream();
            // Copies until the relay closes its stdout.
            relay.StandardOutput.BaseStream.CopyTo(output);
            byte[] reply = output.ToArray();
            // The reply's own prefix must equal the length of the payload after it.
            Assert.Equal(reply.Length - 4, BitConverter.ToInt32(reply, 0));
            JObject message = JObject.Parse(Encoding.UTF8.GetString(reply, 4, reply.Length - 4));
            Assert.Equal("SUCCESS", (string)message["result"]);
            Assert.Equal("r1", (string)message["nonce"]);
        }

        [Fact]
        public void Relay_Base64Argument_GetsBase64Reply()
        {
            Process relay = programs.Start("mono", "invoice_softoken_sign.exe " + Convert.ToBase64String(Encoding.UTF8.GetBytes(VersionRequest)), null);
            // In this mode the reply is base64 text of the JSON, not a framed message.
            string reply = Encoding.UTF8.GetString(Convert.FromBase64String(relay.StandardOutput.ReadToEnd()));
            Assert.Equal("SUCCESS", (string)JObject.Parse(reply)["result"]);
        }

        [Fact]
        public void CertificatePicker_OkOnFirstCertificate_RepliesItsSerial()
        {
            // Started without waiting, because getCertSerial blocks on the picker window until the
            // key press below.
            Process signing = programs.Start("mono", "softoken_signing.exe " + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"action\":\"getCertSerial\",\"nonce\":\"p1\"}")), null);
            // Waits up to 30 seconds for a window whose name matches 'Via Token', focuses the
            // first match and presses Return to accept the certificate shown first.
            programs.Start("bash", "-c \"xdotool windowfocus $(timeout 30 xdotool search --sync --name 'Via Token' | head -1) key Return\"", null).WaitForExit();
            JObject reply = JObject.Parse(signing.StandardOutput.ReadToEnd());
            Assert.Equal("SUCCESS", (string)reply["result"]);
            // The fixture's store holds only the local test token, so the first certificate is
            // programs.Cert.
            Assert.Equal(programs.Cert.SerialNumber, (string)reply["certSerial"]);
            Assert.Equal(programs.CertBase64, (string)reply["certBase64"]);
        }
    }
}
