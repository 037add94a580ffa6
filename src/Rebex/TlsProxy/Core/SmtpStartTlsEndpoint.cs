/*
 * Acts as an SMTP client that upgrades the channel with STARTTLS before any data reaches the
 * caller. The first ReadAsync waits for the server's 220 greeting, sends EHLO and STARTTLS, checks
 * each reply code, calls StartTlsAsync on the channel and returns the saved greeting as if it were
 * the first data read. Lines are assembled in the base buffer, and bytes read past a line are kept
 * in tempBuffer between calls. Commands are built in that same buffer. After the upgrade, reads
 * pass straight to the channel.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using Rebex;
using Rebex.Net;

namespace Rebex.TlsProxy.Core
{
    internal class SmtpStartTlsEndpoint : ProxyEndpoint
    {
        private const byte LF = (byte)'\n';

        
        /// <summary>
        /// Holds bytes already read but past the last returned line, as a view into buffer that is
        /// empty when nothing is pending; it must be empty after each reply.
        /// </summary>
        private ArraySegment<byte> tempBuffer = ArraySegment<byte>.Empty;


        public SmtpStartTlsEndpoint(string name, TunnelChannel channel, int bufferSize)
            : base(name, channel, bufferSize)
        {
        }


        #region SMTP extension

        public override Task<int> ReadAsync()
        {
            // Once the channel is raw, reads pass through; until then the first read performs the
            // handshake.
            return channel.isRaw ? channel.ReadAsync(buffer) : NegotiateStartTlsAsync();
        }


        /// <summary>
        /// Returns one ASCII line including its trailing LF. It takes the line from leftover
        /// tempBuffer bytes when they contain an LF, and otherwise reads more after them. It throws
        /// if the stream ends or the buffer fills without an LF.
        /// </summary>
        private async Task<string> ReadLineAsync()
        {
            var availableBuffer = buffer;

            if (tempBuffer.Count > 0)
            {
                // n is an absolute index into the array, so the line length subtracts
                // tempBuffer.Offset.
                var n = Array.IndexOf(tempBuffer.Array, LF, tempBuffer.Offset, tempBuffer.Count);
                if (n >= 0)
                {
                    var line = Encoding.ASCII.GetString(tempBuffer.Array, tempBuffer.Offset, n + 1 - tempBuffer.Offset);
                    if (line.Length == tempBuffer.Count)
                    {
                        tempBuffer = ArraySegment<byte>.Empty;
                    }
                    else
                    {
                        tempBuffer = tempBuffer.Slice(line.Length);
                    }

                    return line;
                }
                else
                {
                    // No LF is pending, so the leftover bytes move to the buffer start and the
                    // next read appends after them.
                    if (tempBuffer.Offset > 0)
                    {
                        Array.Copy(tempBuffer.Array, tempBuffer.Offset, buffer.Array, 0, tempBuffer.Count);
                    }

                    availableBuffer = buffer.Slice(tempBuffer.Count);
                    tempBuffer = ArraySegment<byte>.Empty;
                }
            }

            while (true)
            {
                var read = await channel.ReadAsync(availableBuffer).ConfigureAwait(false);
                if (read == 0)
                    throw new InvalidOperationException("Not enough data for SMTPE.");

                // Example: reading "220 ok\r\n250" into an empty buffer finds LF at 7, returns the
                // 8-byte line and keeps the 3 bytes "250" in tempBuffer at offset 8.
                var n = Array.IndexOf(availableBuffer.Array, LF, availableBuffer.Offset, read);
                if (n >= 0)
                {
                    var dataEnd = availableBuffer.Offset + read;
                    var line = Encoding.ASCII.GetString(availableBuffer.Array, 0, n + 1);
                    if (line.Length < dataEnd)
                        tempBuffer = new ArraySegment<byte>(
                            availableBuffer.Array, line.Length, dataEnd - line.Length);

                    return line;
                }

                // Each read appends after the earlier bytes; once the buffer is full with no LF,
                // the line cannot fit and reading stops with an error.
                availableBuffer = availableBuffer.Slice(read);
                if (availableBuffer.Count == 0)
                    throw new InvalidOperationException("Too much data for SMTPE.");
            }
        }


        /// <summary>
        /// Reads lines until the final line of a reply with the given code. "code-" continues, as
        /// in "250-SIZE", and "code " ends, as in "250 STARTTLS"; anything else throws. With append
        /// set, the lines are returned joined with their CRLFs; otherwise the result is null.
        /// </summary>
        private async Task<string> WaitForReplyAsync(string command, bool append)
        {
            if (IsLogEnabled(LogLevel.Debug))
                Log(LogLevel.Debug, "SMTPE: Waiting for " + command + " reply.");

            var sb = append ? new StringBuilder() : null;
            while (true)
            {
                var serverLine = await ReadLineAsync().ConfigureAwait(false);
                if (append)
                {
                    sb.Append(serverLine);
                }

                if (serverLine.Length > 3 && serverLine.StartsWith(command))
                {
                    if (serverLine[3] == '-')
                        continue;

                    if (serverLine[3] == ' ')
                        break;
                }

                throw new InvalidOperationException(string.Format("Unexpected server response: {0}", serverLine));
            }

            // Bytes left after the final line are refused, so nothing read in plain text carries
            // past the reply.
            if (tempBuffer.Count > 0)
                throw new InvalidOperationException(
                    string.Format("Unexpected server response - pending data after final line.", new object[0]));

            return append ? sb.ToString() : null;
        }


        private Task SendSmtpCommand(string command)
        {
            if (IsLogEnabled(LogLevel.Debug))
                Log(LogLevel.Debug, "SMTPE: Sending " + command + " command.");

            // The command is written at the start of buffer, over any read data, and the command
            // plus CRLF must fit in it.
            var n = Encoding.ASCII.GetBytes(command, 0, command.Length, buffer.Array, 0);
            buffer.Array[n++] = (byte)'\r';
            buffer.Array[n++] = LF;

            return WriteAsync(buffer.Slice(0, n));
        }


        private async Task<int> NegotiateStartTlsAsync()
        {
            // The greeting is kept whole so it can be handed to the caller after the TLS switch.
            var serverLine = await WaitForReplyAsync("220", true).ConfigureAwait(false);
            await SendSmtpCommand("EHLO Sample-TLS-Proxy").ConfigureAwait(false);
            await WaitForReplyAsync("250", false).ConfigureAwait(false);
            await SendSmtpCommand("STARTTLS").ConfigureAwait(false);
            await WaitForReplyAsync("220", false).ConfigureAwait(false);
            // From here on the channel carries TLS; the plain exchange above is never seen by the
            // caller.
            await channel.StartTlsAsync().ConfigureAwait(false);

            // Copies the saved greeting into buffer and returns its byte count, so the caller's
            // first read yields the server greeting; the greeting must fit in the buffer.
            return Encoding.ASCII.GetBytes(serverLine, 0, serverLine.Length, buffer.Array, 0);
        }


        private void Log(LogLevel level, string message)
        {
            // Without an owning tunnel, logging is skipped, and IsLogEnabled below returns false.
            parentTunnel?.Log(level, message);
        }


        private bool IsLogEnabled(LogLevel level)
        {
            return parentTunnel?.IsLogEnabled(level) ?? false;
        }


        #endregion
    }
}
