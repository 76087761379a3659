/*
 * Talks HTTP to a phone at one fixed authority: pairing with a code, reconnecting through a signed
 * challenge, listing files, and streaming downloads and uploads. Each public operation builds its
 * requests through CreateRequest, which records the request as the one active request. It sends
 * them through GetResponse, which turns HTTP error replies into LinkException with the status, and
 * releases them with ClearRequest. CancelCurrent sets a flag and aborts the active request, and
 * the cancel checks and Copy turn the resulting failures into OperationCanceledException.
 * BeginOperation has to clear that flag before the next operation. Cookies any response sets are
 * sent with later requests through the shared container.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GatherLinkWindows
{
    /// <summary>
    /// One entry of a file listing; Size is -1 when the listing gave no size.
    /// </summary>
    sealed class LinkFile
    {
        public string Id;
        public string Name;
        public string Mime;
        public long Size;
    }

    /// <summary>
    /// Raised for phone-side failures; StatusCode holds the HTTP status, or stays 0 when thrown by
    /// a local check such as the upload size limit.
    /// </summary>
    sealed class LinkException : Exception
    {
        public int StatusCode { get; private set; }

        public LinkException(string message) : base(message) { }

        public LinkException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    sealed class GatherLinkClient
    {
        private readonly Uri _baseUri;
        private readonly CookieContainer _cookies = new CookieContainer();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly object _requestLock = new object();
        /// <summary>
        /// The one request CancelCurrent can abort; CreateRequest sets it and ClearRequest resets
        /// it, both under _requestLock.
        /// </summary>
        private HttpWebRequest _activeRequest;
        /// <summary>
        /// volatile so a flag set by CancelCurrent from another thread is seen by the loops that
        /// poll it.
        /// </summary>
        private volatile bool _cancelRequested;

        public bool WasCanceled { get { return _cancelRequested; } }

        /// <summary>
        /// Clears an earlier cancel; while the flag stays set, every CreateRequest throws
        /// OperationCanceledException.
        /// </summary>
        public void BeginOperation()
        {
            _cancelRequested = false;
        }

        public GatherLinkClient(string address)
        {
            Uri parsed;
            if (!Uri.TryCreate(address, UriKind.Absolute, out parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException("没有发现有效的手机连接地址，请重新搜索并选择设备。", "address");
            }
            // Keeps only scheme, host and port, so any path or query in the address is dropped and
            // API paths resolve against the root.
            _baseUri = new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/");
        }

        public void CancelCurrent()
        {
            lock (_requestLock)
            {
                _cancelRequested = true;
                // Abort makes the pending network call fail; because the flag is already set,
                // GetResponse and Copy report that failure as a cancel.
                if (_activeRequest != null) _activeRequest.Abort();
            }
        }

        public void ThrowIfCanceled()
        {
            if (_cancelRequested) throw new OperationCanceledException();
        }

        public void Pair(string pin)
        {
            PairCore(pin, null, false);
        }

        public void Pair(string pin, string clientId, bool rememberDevice)
        {
            PairCore(pin, clientId, rememberDevice);
        }

        private void PairCore(string pin, string clientId, bool rememberDevice)
        {
            var request = CreateRequest("POST", "/api/pair");
            // True only when this call is about to create the key for clientId, so a failed
            // pairing removes just that new key and leaves an older one in place.
            var createdTrust = rememberDevice && !TrustedDeviceKeys.Exists(clientId);
            try
            {
                var body = "code=" + Uri.EscapeDataString(pin);
                if (!string.IsNullOrWhiteSpace(clientId))
                {
                    body += "&client_id=" + Uri.EscapeDataString(clientId);
                    body += "&remember=" + (rememberDevice ? "1" : "0");
                    if (rememberDevice)
                    {
                        // The public key is sent as base64url modulus and exponent;
                        // TryTrustedReconnect later signs challenges with the matching stored key.
                        var publicKey = TrustedDeviceKeys.GetOrCreatePublicKey(clientId);
                        body += "&computer_name=" + Uri.EscapeDataString(Environment.MachineName);
                        body += "&public_modulus=" + Uri.EscapeDataString(EncodeBase64Url(publicKey.Modulus));
                        body += "&public_exponent=" + Uri.EscapeDataString(EncodeBase64Url(publicKey.Exponent));
                    }
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                request.ContentLength = bytes.Length;
                using (var output = request.GetRequestStream()) output.Write(bytes, 0, bytes.Length);
                // The reply body is not read; success means only that GetResponse did not throw.
                using (GetResponse(request))
                {
                }
            }
            catch
            {
                // Any failure, a cancel included, undoes the key created above before rethrowing.
                if (createdTrust) TrustedDeviceKeys.Delete(clientId);
                throw;
            }
            finally
            {
                ClearRequest(request);
            }
        }

        public bool TryTrustedReconnect(string clientId)
        {
            // Without a stored key there is nothing to sign, so no request is made.
            if (!TrustedDeviceKeys.Exists(clientId)) return false;

            Dictionary<string, object> challenge;
            var request = CreateRequest("GET", "/api/trust/challenge?client_id=" + Uri.EscapeDataString(clientId));
            try
            {
                using (var response = GetResponse(request))
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    challenge = _json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                }
            }
            catch (LinkException error)
            {
                // 401 and 404 are reported as false; other statuses and network failures still
                // throw.
                if (error.StatusCode == 401 || error.StatusCode == 404) return false;
                throw;
            }
            finally
            {
                ClearRequest(request);
            }

            object challengeId, nonceValue;
            // A reply missing either field, or a nonce that is not valid base64url, also yields
            // false.
            if (challenge == null || !challenge.TryGetValue("challenge_id", out challengeId) ||
                !challenge.TryGetValue("nonce", out nonceValue)) return false;

            byte[] nonce;
            try { nonce = DecodeBase64Url(Convert.ToString(nonceValue)); }
            catch { return false; }

            // The signature covers the decoded nonce bytes, and the challenge id sent with it
            // names which challenge it answers.
            var signature = TrustedDeviceKeys.Sign(clientId, nonce);
            var body = "client_id=" + Uri.EscapeDataString(clientId) +
                       "&challenge_id=" + Uri.EscapeDataString(Convert.ToString(challengeId)) +
                       "&signature=" + Uri.EscapeDataString(EncodeBase64Url(signature));

            var verify = CreateRequest("POST", "/api/trust/auth");
            try
            {
                var data = Encoding.UTF8.GetBytes(body);
                verify.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                verify.ContentLength = data.Length;
                using (var output = verify.GetRequestStream())
                    output.Write(data, 0, data.Length);
                using (GetResponse(verify))
                {
                    // Any reply GetResponse returns without throwing counts as accepted.
                    return true;
                }
            }
            catch (LinkException error)
            {
                if (error.StatusCode == 401 || error.StatusCode == 404) return false;
                throw;
            }
            finally
            {
                ClearRequest(verify);
            }
        }

        public List<LinkFile> GetFiles(string path)
        {
            var request = CreateRequest("GET", path);
            try
            {
                using (var response = GetResponse(request))
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // The body must be a JSON array of objects, each with id and name, or the
                    // indexer below throws KeyNotFoundException; a JSON null yields an empty list.
                    var items = _json.Deserialize<List<Dictionary<string, object>>>(reader.ReadToEnd());
                    var files = new List<LinkFile>();
                    if (items == null) return files;
                    foreach (var item in items)
                    {
                        object sizeValue, mimeValue;
                        // A missing or null size becomes -1, e.g. {"id":"7","name":"a.jpg"} gives
                        // Size -1 and, since Convert.ToString of null is empty, Mime "".
                        var size = item.TryGetValue("size", out sizeValue) && sizeValue != null
                            ? Convert.ToInt64(sizeValue, CultureInfo.InvariantCulture)
                            : -1L;
                        item.TryGetValue("mime", out mimeValue);
                        files.Add(new LinkFile
                        {
                            Id = Convert.ToString(item["id"]),
                            Name = Convert.ToString(item["name"]),
                            Size = size,
                            Mime = Convert.ToString(mimeValue)
                        });
                    }
                    return files;
                }
            }
            finally
            {
                ClearRequest(request);
            }
        }

        public void Download(string path, string target, long size, Action<long, long> progress)
        {
            var request = CreateRequest("GET", path);
            // Data goes to a uniquely named sibling file first, so the target is touched only
            // after the whole body has arrived.
            var partial = target + "." + Guid.NewGuid().ToString("N") + ".gatherlink-download";
            try
            {
                using (var response = GetResponse(request))
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    // The header length wins over the caller's size; with neither known, total is
                    // -1 and the completeness check is skipped.
                    var total = response.ContentLength >= 0 ? response.ContentLength : size;
                    var copied = Copy(input, output, total, progress);
                    // For example, total 1000 with copied 800 means the connection ended early.
                    if (total > 0 && copied != total)
                        throw new IOException("下载未完整接收，请重试。");
                    output.Flush();
                }
                // A cancel that lands after the last read must not replace the target.
                ThrowIfCanceled();
                // File.Move fails when the destination exists, so an existing target is swapped
                // out with File.Replace instead.
                if (File.Exists(target)) File.Replace(partial, target, null);
                else File.Move(partial, target);
            }
            catch
            {
                // Cleanup errors are swallowed so the original exception is the one rethrown.
                try { if (File.Exists(partial)) File.Delete(partial); }
                catch { }
                throw;
            }
            finally
            {
                ClearRequest(request);
            }
        }

        public void Upload(string path, Action<long, long> progress)
        {
            var info = new FileInfo(path);
            // The limit is 2^31 bytes; a file of exactly that size still passes, and the check
            // runs before any request is made.
            if (info.Length > 2147483648L)
                throw new LinkException("单个文件最大支持 2 GB，请选择较小的文件。");
            var request = CreateRequest("POST", "/api/upload?name=" + Uri.EscapeDataString(info.Name));
            try
            {
                request.ContentType = "application/octet-stream";
                request.ContentLength = info.Length;
                // Streams the file to the socket without buffering it in memory, which relies on
                // ContentLength being set first.
                request.AllowWriteStreamBuffering = false;
                using (var input = File.OpenRead(path))
                using (var output = request.GetRequestStream())
                    Copy(input, output, info.Length, progress);
                // Only 201 Created counts as received; any other reply that did not throw is
                // turned into an error.
                using (var response = GetResponse(request))
                    if (response.StatusCode != HttpStatusCode.Created)
                        throw new LinkException("手机没有接收文件。请检查可用空间和连接状态。");
            }
            finally
            {
                ClearRequest(request);
            }
        }

        private HttpWebRequest CreateRequest(string method, string path)
        {
            // A pending cancel blocks new requests until BeginOperation clears it.
            ThrowIfCanceled();
            var request = (HttpWebRequest)WebRequest.Create(new Uri(_baseUri, path));
            request.Method = method;
            request.CookieContainer = _cookies;
            // Each request gets its own connection, and with Expect100Continue off the body is
            // sent without waiting for a 100 reply.
            request.KeepAlive = false;
            // Two minutes to obtain a response or request stream, and five minutes for each read
            // or write on those streams.
            request.Timeout = 120000;
            request.ReadWriteTimeout = 300000;
            request.UserAgent = "GatherLinkWindows/1.0";
            request.ServicePoint.Expect100Continue = false;
            lock (_requestLock) _activeRequest = request;
            return request;
        }

        private HttpWebResponse GetResponse(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException error)
            {
                // Checked first so an abort from CancelCurrent surfaces as a cancel rather than as
                // a WebException.
                if (_cancelRequested) throw new OperationCanceledException();
                var response = error.Response as HttpWebResponse;
                // Failures with no HTTP reply, such as timeouts or refused connections, keep the
                // original WebException.
                if (response == null) throw;
                var status = (int)response.StatusCode;
                var body = "";
                using (response)
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                // Message order is the JSON error field, then a fixed re-pair message for 401,
                // then a generic text with the status; a 500 with an empty body gives the generic
                // text ending in HTTP 500.
                var message = ReadError(body);
                if (status == 401 && string.IsNullOrEmpty(message))
                    message = "连接已失效，请重新输入配对码连接手机。";
                if (string.IsNullOrEmpty(message)) message = "手机返回错误：HTTP " + status;
                throw new LinkException(message, status);
            }
        }

        /// <summary>
        /// Returns null for a body that is not a JSON object or lacks an error field, and swallows
        /// parse errors.
        /// </summary>
        private static string ReadError(string body)
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                var result = serializer.Deserialize<Dictionary<string, object>>(body);
                object error;
                if (result != null && result.TryGetValue("error", out error)) return Convert.ToString(error);
            }
            catch { }
            return null;
        }

        private static string EncodeBase64Url(byte[] value)
        {
            // Produces base64url without padding: + becomes -, / becomes _, and trailing = are
            // removed.
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] DecodeBase64Url(string value)
        {
            var padded = value.Replace('-', '+').Replace('_', '/');
            var mod = padded.Length % 4;
            // Restores padding to a multiple of 4, e.g. a 6-character input gets two =; a
            // remainder of 1 stays invalid and FromBase64String throws.
            if (mod != 0) padded = padded.PadRight(padded.Length + (4 - mod), '=');
            return Convert.FromBase64String(padded);
        }

        private void ClearRequest(HttpWebRequest request)
        {
            lock (_requestLock)
            {
                // The reference check keeps this cleanup from clearing a different request that
                // has since become active.
                if (ReferenceEquals(_activeRequest, request)) _activeRequest = null;
            }
        }

        private long Copy(Stream input, Stream output, long total, Action<long, long> progress)
        {
            var buffer = new byte[65536];
            long copied = 0, lastReport = 0;
            int read;
            try
            {
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each read and before writing, so a cancel stops the copy
                    // within one buffer.
                    ThrowIfCanceled();
                    output.Write(buffer, 0, read);
                    copied += read;
                    // Reports about every 2 MiB and when a known total is reached; with full 64
                    // KiB reads, a 5 MiB copy reports at 2, 4 and 5 MiB in the loop.
                    if (progress != null && (copied - lastReport >= 2097152 || (total > 0 && copied >= total)))
                    {
                        lastReport = copied;
                        progress(copied, total);
                    }
                }
            }
            catch (Exception error) when (_cancelRequested && !(error is OperationCanceledException))
            {
                // The abort breaks the stream under the copy; it is reported as the cancel it is.
                throw new OperationCanceledException();
            }
            ThrowIfCanceled();
            // The final report always fires, even for an empty stream with copied 0.
            if (progress != null) progress(copied, total);
            return copied;
        }
    }
}
