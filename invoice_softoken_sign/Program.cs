/*
 * Relays one message between a browser native-messaging channel, or a single Base64 command-line
 * argument, and a child process named softoken_signing.exe. Main first registers the host manifest
 * under the current user's Chrome NativeMessagingHosts key. It then reads the input, starts the
 * child with that input as Base64, collects the child's standard output, and writes it back using
 * the same framing the input arrived in. The static arguments array is filled while reading and
 * decides the reply framing, so reading must come before writing.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
namespace invoice_softoken_sign
{
    public class Program
    {
        /// <summary>
        /// Empty until OpenStandardStreamIn fills it; OpenStandardStreamOut checks its length to
        /// choose the output format.
        /// </summary>
        static String[] arguments = new String[0];
        static void Main(string[] args)
        {
            writeRegistry();
            OpenStandardStreamIn();
        }
        static int OpenStandardStreamIn() {
            String input = "";
            arguments = System.Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the executable path at index 0, so a length of 2 means
            // exactly one caller-supplied argument.
            if (arguments.Length == 2)
            {
                input = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(arguments[1]));
            }
            else
            {
                //// https://developer.chrome.com/extensions/messaging#native-messaging-host-protocol
                Stream stdin = Console.OpenStandardInput();
                Byte[] bytes = new byte[4];
                stdin.Read(bytes, 0, 4);
                // The prefix is a 32-bit length read in machine byte order; on little-endian
                // hardware the bytes 05 00 00 00 give 5.
                int length = BitConverter.ToInt32(bytes, 0);

                // Math.Max stops a negative length from making the array constructor throw; the
                // loop then runs zero times and the input stays empty.
                Byte[] messageBytes = new byte[Math.Max(length, 0)];
                for (int i = 0; i < length; i++)
                {
                    messageBytes[i] = (Byte)stdin.ReadByte();
                }
                input = Encoding.UTF8.GetString(messageBytes);
            }
            // With empty input no child process is started and no reply is written.
            if (input.Length > 0)
            {
                // Base64 text contains no spaces or quotes, so the message reaches the child as a
                // single argument.
                string argument2 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(input));
                Process process = new Process()
                {
                    StartInfo = {
                        Arguments = argument2,
                        FileName = "softoken_signing.exe",
                        WindowStyle = ProcessWindowStyle.Normal,
                        CreateNoWindow = false,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    }
                };
                StringBuilder stdOutput = new StringBuilder();
                // Each line arrives without its newline, so the collected output is the child's
                // lines joined with no separators.
                process.OutputDataReceived += (sender, args) => {
                    stdOutput.Append(args.Data);
                };
                String error = "";
                try
                    {
                    process.Start();
                    // Reading stdout asynchronously while reading stderr to the end keeps either
                    // full pipe from stalling the child.
                    process.BeginOutputReadLine();
                    error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }
                catch (Exception e)
                {
                    throw new Exception("OS error while executing " + e.Message);
                }

                // Exit codes 0 and 1 both send stdout back as the reply; any other code raises an
                // exception carrying stderr and stdout.
                if (process.ExitCode == 0 || process.ExitCode == 1)
                {
                    OpenStandardStreamOut(stdOutput.ToString());
                }
                else
                {
                    StringBuilder message = new StringBuilder();
                    if (!string.IsNullOrEmpty(error))  message.AppendLine(error);
                    if (stdOutput.Length > 0) message.AppendLine("Std output:").AppendLine(stdOutput.ToString());
                    throw new Exception("Error" + Environment.NewLine + message.ToString());
                }
            }
            return 0;
        }

        static void OpenStandardStreamOut(String message) {
            if (arguments.Length == 2){
                string argument2 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(message));
                StreamWriter standardOutput = new StreamWriter(Console.OpenStandardOutput()) {AutoFlush = true};
                Console.SetOut(standardOutput);
                Console.Out.Write(argument2);
                standardOutput.Close();
            }
            else {
                Byte[] bytes = Encoding.UTF8.GetBytes(message);
                Stream standardOutput = Console.OpenStandardOutput();
                // The length is always written low byte first, whatever the machine; 300 bytes
                // gives 2C 01 00 00.
                standardOutput.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
                standardOutput.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
                standardOutput.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
                standardOutput.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
                standardOutput.Write(bytes, 0, bytes.Length);
                standardOutput.Flush();
                standardOutput.Close();
            }
        }
        
        static void writeRegistry() {
            const string key = @"HKEY_CURRENT_USER\Software\Google\Chrome\NativeMessagingHosts";
            try
            {
                // GetValue returns null only when the key itself is missing; an existing key
                // without a default value yields -1 instead.
                if (Microsoft.Win32.Registry.GetValue(key, "", -1) == null)
                {
                    Microsoft.Win32.Registry.SetValue(key, "", "");
                }
                // The com.tokensign default value points at the manifest in the executable's own
                // directory; any registry failure is swallowed so relaying still runs.
                Microsoft.Win32.Registry.SetValue(key + @"\com.tokensign", "", AppDomain.CurrentDomain.BaseDirectory + "com.tokensign.json");
            }
            catch (Exception)
            {

            }
        }
    }
}
