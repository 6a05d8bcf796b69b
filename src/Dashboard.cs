/*
 * Sends HTTPS requests to the dashboard and turns every outcome into either a reply or one of a
 * few exception types. The constructor validates the address and can load a pinned certificate
 * from a PEM file through Certificates.ReadPem. Each Request then builds a fresh HttpClient whose
 * validation callback compares the server's DER bytes with that pin through Certificates.Same.
 * Request follows same-origin redirects itself and maps timeouts and network failures to
 * UnreachableError, certificate failures to IOException and HTTP error replies to DashboardError;
 * Json parses the reply on top of that. Certificates.Fetch and Fingerprint read and display a
 * server's certificate independently of any pin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TellaRex
{
    /// <summary>The dashboard returned an HTTP error.</summary>
    public sealed class DashboardError : Exception
    {
        /// <summary>
        /// The HTTP status of the refused request, also put at the front of the message, so a 404
        /// with text "not found" reads "404: not found".
        /// </summary>
        public readonly int Status;
        public DashboardError(int status, string message) : base(status + ": " + message) { Status = status; }
    }

    /// <summary>The dashboard could not be reached (or did not answer) — as opposed to answering with a refusal.</summary>
    public sealed class UnreachableError : Exception
    {
        /// <summary>
        /// Request raises this for timeouts and for transport failures other than certificate ones,
        /// and keeps the original exception as the inner one.
        /// </summary>
        public UnreachableError(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Talks to the dashboard over HTTPS, optionally pinned to its server certificate.</summary>
    public sealed class Dashboard
    {
        /// <summary>
        /// The validated address with any trailing slashes removed; request paths are appended to
        /// it exactly as given.
        /// </summary>
        public readonly string Url;
        /// <summary>
        /// Sent as a Bearer header only on requests made with auth set; may be null.
        /// </summary>
        readonly string token;
        /// <summary>
        /// DER bytes of the certificate read from cafile, or null when none was given, in which
        /// case the platform's normal validation applies.
        /// </summary>
        readonly byte[] pinned;

        /// <summary>
        /// Offers TLS 1.3 alongside TLS 1.2; where the runtime refuses that combination, TLS 1.2 alone.
        /// </summary>
        public static void UseModernTls()
        {
            // SecurityProtocol is a process-wide setting, so this affects every
            // ServicePointManager-based connection made after it, not just the dashboard's.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        }

        public Dashboard(string url, string cafile = null, string token = null)
        {
            Uri probe;
            // Rejects relative addresses and every scheme other than https before anything is
            // stored, so a constructed Dashboard always holds an HTTPS URL.
            if (!Uri.TryCreate(url, UriKind.Absolute, out probe) || probe.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("the dashboard address must start with https:// (" + url + ")");
            Url = url.TrimEnd('/');
            this.token = token;
            // A missing or unreadable file, or invalid base64 inside it, throws here out of the
            // constructor.
            if (!string.IsNullOrEmpty(cafile)) pinned = Certificates.ReadPem(File.ReadAllText(cafile));
        }

        /// <summary>A client that, when a certificate is pinned, trusts this dashboard's certificate and nothing else.</summary>
        HttpClient Client(TimeSpan timeout)
        {
            // Automatic redirects are off so that Request sees each 3xx and can check its origin;
            // gzip replies are unpacked transparently.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip };
            // With a pin, this callback replaces chain validation: the connection goes ahead only
            // if the presented certificate's raw DER equals the pinned bytes, so a matching
            // self-signed certificate passes and any other is rejected.
            if (pinned != null)
                handler.ServerCertificateCustomValidationCallback = (_, cert, __, ___) =>
                    cert != null && Certificates.Same(cert.RawData, pinned);
            // The timeout covers the whole request, and a reply body over 64 MiB fails instead of
            // being buffered.
            return new HttpClient(handler) { Timeout = timeout, MaxResponseContentBufferSize = 64L * 1024 * 1024 };
        }

        /// <summary>One request → raw bytes. A body is posted as UTF-8 text.</summary>
        public byte[] Request(string path, byte[] body = null, bool auth = false, int timeoutSeconds = 60)
        {
            if (auth && !Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("the push token is only sent over HTTPS");
            // Scheme, host and port of the configured address; every redirect target is compared
            // against this.
            string origin = new Uri(Url).GetLeftPart(UriPartial.Authority);
            Uri target = new Uri(Url + path);
            // A new client for each call, disposed together with its handler at the end, so no
            // connection state is shared between requests.
            using (var client = Client(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                // Redirects are followed by hand, and only within the original origin.
                for (int hop = 0; hop < 5; hop++)
                {
                    // The message is rebuilt on every hop because an HttpRequestMessage can be
                    // sent only once; a request with a body is a POST, and one without is a GET.
                    var msg = new HttpRequestMessage(body != null ? HttpMethod.Post : HttpMethod.Get, target);
                    msg.Headers.UserAgent.ParseAdd("TellaRex/" + Program.Version);
                    if (auth) msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    if (body != null)
                    {
                        msg.Content = new ByteArrayContent(body);
                        msg.Content.Headers.ContentType =
                            new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
                    }
                    HttpResponseMessage response;
                    // The call blocks on the async send. HttpClient reports its own timeout as
                    // TaskCanceledException. Certificate failures are checked before the general
                    // HttpRequestException handler, so they become IOException rather than
                    // UnreachableError.
                    try { response = client.SendAsync(msg).GetAwaiter().GetResult(); }
                    catch (TaskCanceledException e)
                    { throw new UnreachableError("the dashboard didn't answer within " + timeoutSeconds + " seconds", e); }
                    catch (HttpRequestException e) when (CertificateProblem(e))
                    { throw new IOException("the dashboard's certificate isn't the trusted one: " + Message(e), e); }
                    catch (HttpRequestException e)
                    { throw new UnreachableError(Message(e), e); }
                    using (response)
                    {
                    int status = (int)response.StatusCode;
                    // A 3xx carrying a Location is treated as a redirect. A relative Location such
                    // as /next is resolved against the current target, so it stays in the original
                    // origin.
                    if (status >= 300 && status < 400 && response.Headers.Location != null)
                    {
                        Uri next = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location
                                 : new Uri(target, response.Headers.Location);
                        // The comparison covers scheme, host and port and ignores case. A target
                        // elsewhere is refused because the rebuilt message would carry the
                        // Authorization header there too.
                        if (!string.Equals(next.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("refusing bearer-token redirect outside the original HTTPS origin");
                        // A 303 turns the next hop into a GET by dropping the body; other
                        // redirects resend the same body as a POST.
                        target = next; if (status == 303) body = null;
                        continue;
                    }
                    // A 3xx without a Location also reaches this point and is returned like a
                    // normal reply.
                    byte[] reply = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    if (status >= 400)
                    {
                        // The error body is decoded as UTF-8. If it parses as a JSON object with
                        // an error key, that value replaces the text, so {"error":"bad token"} on
                        // a 401 gives "401: bad token". A body that fails to parse keeps its raw
                        // text.
                        string text = Encoding.UTF8.GetString(reply);
                        try
                        {
                            var obj = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                            object msgVal; if (obj != null && obj.TryGetValue("error", out msgVal)) text = Convert.ToString(msgVal);
                        }
                        catch (Exception) { }
                        // The message text is capped at 300 characters so that a long error page
                        // does not flood it.
                        throw new DashboardError(status, text.Length > 300 ? text.Substring(0, 300) : text);
                    }
                    return reply;
                    }
                }
                // Reached when five requests in a row have all answered with a redirect.
                throw new IOException("too many redirects");
            }
        }

        /// <summary>One request → the dashboard's JSON reply, parsed into a <see cref="Dictionary{TKey,TValue}"/>.</summary>
        public Dictionary<string, object> Json(string path, byte[] body = null, bool auth = false, int timeoutSeconds = 60)
        {
            // Reuses Request for transport and errors, then parses the UTF-8 reply with the
            // serializer's default length limit lifted. A reply whose top level is an array makes
            // the cast throw InvalidCastException.
            string text = Encoding.UTF8.GetString(Request(path, body, auth, timeoutSeconds));
            return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text);
        }

        /// <summary>
        /// Walks the whole InnerException chain, since the TLS failure sits below the
        /// HttpRequestException. Any AuthenticationException, or any WebException with a trust or
        /// secure-channel status, counts.
        /// </summary>
        static bool CertificateProblem(Exception e)
        {
            for (; e != null; e = e.InnerException)
                if (e is AuthenticationException || (e is WebException w &&
                    (w.Status == WebExceptionStatus.TrustFailure || w.Status == WebExceptionStatus.SecureChannelFailure)))
                    return true;
            return false;
        }
        /// <summary>
        /// Takes the message of the innermost exception, the deepest cause, and removes its
        /// trailing period so it can be embedded mid-sentence.
        /// </summary>
        static string Message(Exception e)
        {
            for (; e.InnerException != null; e = e.InnerException) { }
            return e.Message.TrimEnd('.');
        }
    }

    /// <summary>The dashboard's X.509 certificate, kept as DER.</summary>
    public static class Certificates
    {
        /// <summary>PEM (one certificate) → DER.</summary>
        public static byte[] ReadPem(string pem)
        {
            // Splitting on LF and trimming each line also strips CR, so CRLF files work. Blank
            // lines and every line starting with five dashes (the BEGIN and END markers) are
            // skipped. The rest is joined into one base64 string, which Convert decodes or rejects
            // with FormatException.
            var sb = new StringBuilder();
            foreach (string line in pem.Split('\n'))
            {
                string l = line.Trim();
                if (l.Length > 0 && !l.StartsWith("-----", StringComparison.Ordinal)) sb.Append(l);
            }
            return Convert.FromBase64String(sb.ToString());
        }

        public static string ToPem(byte[] der)
        {
            // InsertLineBreaks wraps the base64 at 76 characters with CRLF, which is turned into
            // LF here; ReadPem reads the result back to the same bytes.
            return "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks)
                   .Replace("\r\n", "\n") + "\n-----END CERTIFICATE-----\n";
        }

        public static bool Same(byte[] a, byte[] b)
        {
            // Null input or different lengths are never a match; otherwise every byte must agree.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>SHA-256 of a DER certificate, in the colon-separated form browsers show.</summary>
        public static string Fingerprint(byte[] der)
        {
            // BitConverter gives uppercase hex pairs joined by dashes, so a 32-byte hash becomes
            // 95 characters: 64 hex digits and 31 colons.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(der)).Replace('-', ':');
        }

        /// <summary>The server certificate a TLS endpoint presents, without verifying the chain (it is self-signed).</summary>
        public static byte[] Fetch(string url)
        {
            // Uri.Port falls back to the scheme's default, 443 for https, when the URL names no
            // port.
            var uri = new Uri(url);
            using (var tcp = new TcpClient())
            {
                // The connect gets 15 seconds; after that the attempt is abandoned with an
                // IOException.
                if (!tcp.ConnectAsync(uri.Host, uri.Port).Wait(TimeSpan.FromSeconds(15)))
                    throw new IOException("the dashboard didn't answer");
                byte[] der = null;
                // The validation callback records the server certificate's raw bytes and returns
                // true, so the handshake completes whatever the certificate is. The host name is
                // passed for SNI.
                using (var ssl = new SslStream(tcp.GetStream(), false,
                                               (_, cert, __, ___) => { der = cert == null ? null : cert.GetRawCertData(); return true; }))
                    ssl.AuthenticateAsClient(uri.Host);
                // der is still null here if the callback never received a certificate.
                return der ?? throw new IOException("the dashboard sent no certificate");
            }
        }
    }
}
