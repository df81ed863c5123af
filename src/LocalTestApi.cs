/*
 * Sends a login request to a service on the local loopback address and returns the positive
 * integer token it answers with. Token checks the endpoint, has BuildFrame encode the fields into
 * a length-prefixed frame, writes it over TCP, and passes the stream to ParseResponse.
 * ParseResponse reads the reply within one shared time budget through ReadExactly. A numbered
 * rejection becomes a LoginRejectedException, while malformed replies, timeouts and socket
 * failures become IOException. Byte buffers that held credentials or reply data are zeroed once
 * they are no longer needed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal static class LocalTestApi
{
    /// <summary>
    /// Only this exact string passes ValidateEndpoint, because the original string is compared
    /// ordinally.
    /// </summary>
    internal const string Endpoint = "tcp://127.0.0.1:9483";
    /// <summary>
    /// Upper bound on the reply payload, excluding the 4-byte length prefix.
    /// </summary>
    internal const int MaximumResponseBytes = 65536;
    /// <summary>
    /// Upper bound on the request payload, which covers the opcode and the three length-prefixed
    /// fields but not the 4-byte frame prefix.
    /// </summary>
    internal const int MaximumRequestPayloadBytes = 8192;
    private const int ConnectTimeoutMilliseconds = 10000;
    private const int IoTimeoutMilliseconds = 10000;
    /// <summary>
    /// Writes no byte order mark and throws on unpaired surrogates, so bad text fails instead of
    /// being silently replaced.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Carries the server's rejection status, 1 to 7 when raised by ParseResponse, with the message
    /// FailureMessage gives for it.
    /// </summary>
    internal sealed class LoginRejectedException : InvalidOperationException
    {
        internal int Code { get; private set; }

        internal LoginRejectedException(int code)
            : base(FailureMessage(code))
        {
            Code = code;
        }
    }

    /// <summary>
    /// Each URI part is checked on top of the exact string match, so a differently written or
    /// decorated URI is refused.
    /// </summary>
    internal static void ValidateEndpoint(Uri endpoint)
    {
        if (endpoint == null ||
            !endpoint.IsAbsoluteUri ||
            !string.Equals(endpoint.OriginalString, Endpoint, StringComparison.Ordinal) ||
            endpoint.Scheme != "tcp" ||
            endpoint.Host != "127.0.0.1" ||
            endpoint.Port != 9483 ||
            endpoint.UserInfo.Length != 0 ||
            endpoint.Query.Length != 0 ||
            endpoint.Fragment.Length != 0)
        {
            throw new InvalidOperationException("Local test login requires tcp://127.0.0.1:9483 exactly.");
        }
    }

    /// <summary>
    /// Connects to the fixed loopback port rather than the URI, which is only validated. Returns
    /// the token from ParseResponse and lets LoginRejectedException through unchanged.
    /// </summary>
    internal static int Token(Uri endpoint, string username, string password, string language)
    {
        ValidateEndpoint(endpoint);
        byte[] frame = BuildFrame(username, password, language);
        try
        {
            using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
            {
                var connectTask = client.ConnectAsync(IPAddress.Loopback, 9483);
                try
                {
                    // On timeout the pending connect is left running. The continuation reads its
                    // Exception so that a later fault counts as observed.
                    if (!connectTask.Wait(ConnectTimeoutMilliseconds))
                    {
                        // The delegate does nothing with the exception beyond reading it.
                        connectTask.ContinueWith(
                            delegate(Task task) { var exception = task.Exception; },
                            TaskContinuationOptions.NotOnRanToCompletion |
                            TaskContinuationOptions.NotOnCanceled |
                            TaskContinuationOptions.ExecuteSynchronously);
                        throw new IOException("Local test login connection timed out.");
                    }
                }
                catch (AggregateException)
                {
                    // Wait wraps a failed connect in AggregateException, which is mapped to
                    // IOException here.
                    throw new IOException("Cannot connect to the local test login service.");
                }
                // Set after connecting so that both the socket and the stream use the same
                // 10-second limit for a single send or receive.
                client.ReceiveTimeout = IoTimeoutMilliseconds;
                client.SendTimeout = IoTimeoutMilliseconds;
                using (NetworkStream stream = client.GetStream())
                {
                    stream.ReadTimeout = IoTimeoutMilliseconds;
                    stream.WriteTimeout = IoTimeoutMilliseconds;
                    stream.Write(frame, 0, frame.Length);
                    // The request is zeroed as soon as it is sent, and again in finally in case
                    // Write throws.
                    Array.Clear(frame, 0, frame.Length);
                    return ParseResponse(stream);
                }
            }
        }
        catch (SocketException)
        {
            throw new IOException("Local test login connection failed.");
        }
        finally
        {
            Array.Clear(frame, 0, frame.Length);
        }
    }

    /// <summary>
    /// Language must be "en" or "th", and username and password must be non-empty.
    /// </summary>
    internal static byte[] BuildFrame(string username, string password, string language)
    {
        if (string.IsNullOrEmpty(username) ||
            string.IsNullOrEmpty(password) ||
            (language != "en" && language != "th"))
            throw new InvalidOperationException("Local test login fields are invalid.");

        byte[] userBytes = null;
        byte[] passwordBytes = null;
        byte[] languageBytes = null;
        byte[] packet = null;
        bool returned = false;
        try
        {
            int userLength = Utf8Length(username);
            int passwordLength = Utf8Length(password);
            int languageLength = Utf8Length(language);
            // Counts 2 opcode bytes plus a 2-byte length before each field. For "ab", "cd", "en"
            // this gives 4+2+2+2+2+2 = 14, so the packet is 18 bytes: 00 00 00 0E, 66 00, 02 00 a
            // b, 02 00 c d, 02 00 e n.
            int payloadLength = 4 + userLength + 2 + passwordLength + 2 + languageLength;
            if (payloadLength > MaximumRequestPayloadBytes)
                throw new InvalidOperationException("Local test login request is too large.");
            userBytes = StrictUtf8.GetBytes(username);
            passwordBytes = StrictUtf8.GetBytes(password);
            languageBytes = StrictUtf8.GetBytes(language);
            packet = new byte[4 + payloadLength];
            // The frame length is big-endian, while the opcode and field lengths after it are
            // little-endian.
            packet[0] = (byte)(payloadLength >> 24);
            packet[1] = (byte)(payloadLength >> 16);
            packet[2] = (byte)(payloadLength >> 8);
            packet[3] = (byte)payloadLength;
            packet[4] = 0x66;
            packet[5] = 0x00;
            int offset = 6;
            WriteString(packet, ref offset, userBytes);
            WriteString(packet, ref offset, passwordBytes);
            WriteString(packet, ref offset, languageBytes);
            returned = true;
            return packet;
        }
        catch (EncoderFallbackException)
        {
            throw new InvalidOperationException("Local test login contains invalid text.");
        }
        finally
        {
            Clear(userBytes);
            Clear(passwordBytes);
            Clear(languageBytes);
            // A packet that is built and returned belongs to the caller, which clears it. Only a
            // partly built one is zeroed here.
            if (!returned) Clear(packet);
        }
    }

    private static int Utf8Length(string value)
    {
        // The char count is checked first so that a huge string fails before its bytes are
        // counted.
        if (value.Length > 65535)
            throw new InvalidOperationException("Local test login field is too large.");
        int length = StrictUtf8.GetByteCount(value);
        if (length > 65535)
            throw new InvalidOperationException("Local test login field is too large.");
        return length;
    }

    /// <summary>
    /// Writes a 2-byte little-endian length and then the bytes, advancing offset past both.
    /// Utf8Length keeps the length within 16 bits.
    /// </summary>
    private static void WriteString(byte[] frame, ref int offset, byte[] value)
    {
        frame[offset++] = (byte)value.Length;
        frame[offset++] = (byte)(value.Length >> 8);
        Buffer.BlockCopy(value, 0, frame, offset, value.Length);
        offset += value.Length;
    }

    internal static int ParseResponse(Stream stream)
    {
        if (stream == null || !stream.CanRead)
            throw new IOException("Local test login response is unreadable.");
        Stopwatch deadline = Stopwatch.StartNew();
        byte[] prefix = new byte[4];
        byte[] payload = null;
        try
        {
            ReadExactly(stream, prefix, 0, prefix.Length, deadline);
            // Big-endian, matching BuildFrame. At least 3 bytes are needed for the 2-byte opcode
            // and the status byte.
            uint payloadLength = ((uint)prefix[0] << 24) |
                ((uint)prefix[1] << 16) | ((uint)prefix[2] << 8) | prefix[3];
            if (payloadLength < 3 || payloadLength > MaximumResponseBytes)
                throw new IOException("Local test login response length is invalid.");
            payload = new byte[(int)payloadLength];
            ReadExactly(stream, payload, 0, payload.Length, deadline);
            // Opcode 0x64 is accepted only with a nonzero status. A success must carry 0x66.
            int opcode = payload[0] | (payload[1] << 8);
            int kind = payload[2];
            switch (opcode)
            {
                case 0x64:
                case 0x66:
                    if (kind > 0x07)
                        throw new IOException("Local test login response status is invalid.");
                    // A rejection must be exactly the opcode plus status byte, with no trailing
                    // data.
                    if (kind != 0)
                    {
                        if (payload.Length != 3)
                            throw new IOException("Local test login rejection frame is invalid.");
                        throw new LoginRejectedException(kind);
                    }
                    if (opcode != 0x66 || payload.Length != 7)
                        throw new IOException("Local test login success frame is invalid.");
                    // Little-endian 32-bit value. Bytes 01 00 00 00 give 1, and a set top bit
                    // makes the value negative, which is refused below along with zero.
                    int token = payload[3] | (payload[4] << 8) | (payload[5] << 16) | (payload[6] << 24);
                    if (token <= 0)
                        throw new IOException("Local test login token is invalid.");
                    return token;
                default:
                    throw new IOException("Local test login response opcode is invalid.");
            }
        }
        finally
        {
            Clear(prefix);
            Clear(payload);
        }
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked for. A return of 0 means the stream
    /// ended early.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count, Stopwatch deadline)
    {
        while (count > 0)
        {
            // Both reads in ParseResponse share one stopwatch, so the whole reply must arrive
            // within 10 seconds in total. Each Read's timeout is cut to the time left.
            long remaining = IoTimeoutMilliseconds - deadline.ElapsedMilliseconds;
            if (remaining <= 0)
                throw new IOException("Local test login response timed out.");
            if (stream.CanTimeout)
                stream.ReadTimeout = (int)remaining;
            int read = stream.Read(buffer, offset, count);
            if (read <= 0)
                throw new IOException("Local test login response was truncated.");
            offset += read;
            count -= read;
        }
        // Catches the budget running out during the last Read, even when that Read finished.
        if (deadline.ElapsedMilliseconds >= IoTimeoutMilliseconds)
            throw new IOException("Local test login response timed out.");
    }

    /// <summary>
    /// Codes outside 1 to 7 fall back to a generic message.
    /// </summary>
    private static string FailureMessage(int code)
    {
        switch (code)
        {
            case 1: return "Local test login rejected: invalid account or password.";
            case 2: return "Local test login rejected: too many attempts.";
            case 3: return "Local test login rejected: client version mismatch.";
            case 4: return "Local test login rejected: client files mismatch.";
            case 5: return "Local test login rejected: account unavailable.";
            case 6: return "Local test login rejected: account already online.";
            case 7: return "Local test login rejected: server is not open.";
        }
        return "Local test login rejected.";
    }

    /// <summary>
    /// Accepts null so that finally blocks can clear buffers that may never have been allocated.
    /// </summary>
    private static void Clear(byte[] bytes)
    {
        if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
    }
}
