/*
 * Passes short text messages from one launch of the program to another over a local named pipe.
 * Listen starts a background thread that serves one connection at a time and hands each non-empty
 * UTF-8 payload to the callback, while TrySend connects as a client and writes one message. Both
 * sides derive the same pipe name and cap messages at MaxMessage. LaunchResult is a separate
 * result holder with a Fail factory for an error title and text.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using ElneTo.Common;

namespace ElneTo.Protocol
{
    /// <summary>
    /// Outcome record: Ok is true only when set explicitly; Fail fills Title and Message and leaves
    /// Ok false.
    /// </summary>
    public class LaunchResult
    {
        public bool Ok { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }

        public static LaunchResult Fail(string title, string message)
        {
            return new LaunchResult { Ok = false, Title = title, Message = message };
        }
    }

    /// <summary>
    /// Local named pipe — forwards elneto:// links between launches (per Windows user).
    /// </summary>
    public static class InstanceBridge
    {
        /// <summary>
        /// Cap shared by both ends: the sender trims the message to this many characters, and the
        /// listener stops reading once this many bytes are collected.
        /// </summary>
        private const int MaxMessage = 4096;

        private static string PipeName
        {
            get { return "MelleVex-" + Environment.UserName.GetHashCode().ToString("x8"); }
        }

        public static bool TrySend(string message)
        {
            return TrySendToPipe(PipeName, message);
        }

        private static bool TrySendToPipe(string pipe, string message)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
                {
                    // Waits at most 700 ms for a listener; a timeout or any later write error
                    // lands in the catch and reports false.
                    client.Connect(700);
                    byte[] buffer = Encoding.UTF8.GetBytes(message.Length > MaxMessage ? message.Substring(0, MaxMessage) : message);
                    client.Write(buffer, 0, buffer.Length);
                    client.Flush();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds an ACL that grants full control to the current user's SID alone;
        /// SetAccessRuleProtection(true, false) blocks inherited rules and drops them. Returns null
        /// on failure, which makes the server fall back to default pipe security.
        /// </summary>
        private static PipeSecurity CurrentUserOnly()
        {
            try
            {
                PipeSecurity security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                security.SetAccessRuleProtection(true, false);
                return security;
            }
            catch (Exception ex)
            {
                Logger.Warn("Instance bridge: using default pipe security (" + ex.Message + ")");
                return null;
            }
        }

        public static void Listen(Action<string> onMessage)
        {
            Thread thread = new Thread(delegate()
            {
                int consecutiveErrors = 0;
                while (true)
                {
                    try
                    {
                        // A fresh single-instance server is created for each client and disposed
                        // after it, so clients are served one after another. After three failed
                        // rounds in a row the custom ACL is skipped.
                        using (NamedPipeServerStream server = new NamedPipeServerStream(
                            PipeName,
                            PipeDirection.In,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.None,
                            0,
                            0,
                            consecutiveErrors >= 3 ? null : CurrentUserOnly()))
                        {
                            server.WaitForConnection();
                            byte[] buffer = new byte[MaxMessage];
                            using (MemoryStream stream = new MemoryStream())
                            {
                                int read;
                                // Reads until the client closes (Read returns 0) or 4096 bytes are
                                // stored; a connection that sends nothing yields empty text and no
                                // callback.
                                while (stream.Length < MaxMessage && (read = server.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    stream.Write(buffer, 0, read);
                                }
                                string text = Encoding.UTF8.GetString(stream.ToArray());
                                consecutiveErrors = 0;
                                if (!string.IsNullOrEmpty(text))
                                {
                                    onMessage(text);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Instance bridge: " + ex.Message);
                        // Exceptions thrown by onMessage also land here; the one-second sleep
                        // keeps a persistent failure from spinning.
                        consecutiveErrors++;
                        Thread.Sleep(1000);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Name = "InstanceBridge";
            thread.Start();
        }
    }
}
