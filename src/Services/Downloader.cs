/*
 * Downloads packages into a .tmp file beside the target and moves it into place only after the
 * transfer and the size check pass. DownloadFile drives up to three DownloadOnce attempts,
 * retrying only failures whose ErrorClassifier tag is listed as transient, with waits growing by
 * two seconds. Each attempt resumes from a temp file left by an earlier one through an HTTP range
 * request. Progress reaches the caller as InstallProgress snapshots with a smoothed speed and time
 * left, and FormatSize and FormatEta turn numbers into text. Shared state is static: the system
 * proxy resolved once, process-wide connection settings and a session byte counter.
 */
using Calvomex.ModManager.Services.Diagnostics;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Progress snapshot for report callbacks; downloads fill the byte fields, while the patch
    /// phase sends only Text with Finishing set.
    /// </summary>
    public class InstallProgress
    {
        public string Text = string.Empty;
        /// <summary>
        /// Bytes in the temp file so far, including a resumed prefix.
        /// </summary>
        public long Done;
        /// <summary>
        /// Zero when the server gave no length.
        /// </summary>
        public long Total;
        /// <summary>
        /// Bytes per second, smoothed across reports.
        /// </summary>
        public double Speed;
        /// <summary>
        /// Zero when Total is unknown.
        /// </summary>
        public double Percent;
        /// <summary>Seconds left for the file in flight, -1 when unknown.</summary>
        public long EtaSeconds = -1;
        /// <summary>Download finished, now copying onto the client.</summary>
        public bool Finishing;
    }

    public static class Downloader
    {
        /// <summary>
        /// Running total of the byte counts of transfers that reached the end of their stream; read
        /// and added through Interlocked.
        /// </summary>
        private static long _sessionBytes;
        public static long SessionBytes { get { return Interlocked.Read(ref _sessionBytes); } }

        // Total attempts; only interruptions are retried.
        private const int MaxAttempts = 3;
        /// <summary>
        /// Applies to GetResponse through HttpWebRequest.Timeout.
        /// </summary>
        private const int ConnectTimeoutMs = 30000;
        /// <summary>
        /// Applies to each read or write on the response stream through ReadWriteTimeout.
        /// </summary>
        private const int ReadTimeoutMs = 60000;

        // Resolved once: a proxy lookup per package costs a registry round trip each.
        private static readonly IWebProxy SharedProxy;

        /// <summary>
        /// The ServicePointManager settings are process-wide and hold for every request made after
        /// this class is first used.
        /// </summary>
        static Downloader()
        {
            SharedProxy = ResolveProxy();
            // Up to 16 connections per host; the handshake that waits for a 100-Continue reply is
            // turned off, as is Nagle's small-packet delay.
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
        }

        /// <summary>
        /// The Windows proxy (WPAD scripts included) or none at all. Nothing guesses a
        /// proxy any more; the request asks Windows for the right one per URL.
        /// </summary>
        private static IWebProxy ResolveProxy()
        {
            try
            {
                var proxy = WebRequest.GetSystemWebProxy();
                // Lets a proxy that asks for Windows authentication get the user's logon
                // credentials.
                proxy.Credentials = CredentialCache.DefaultCredentials;
                return proxy;
            }
            catch
            {
                // A null Proxy on a request means a direct connection.
                return null;
            }
        }

        public static void DownloadFile(string url, string target, string displayName, Action<InstallProgress> report, Func<bool> canceled = null, long expectedBytes = 0, bool optional = false)
        {
            // The temp file sits next to target, so its folder must exist before the first
            // attempt.
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    DownloadOnce(url, target, displayName, report, canceled, expectedBytes, attempt);
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw; // cancel is the user's word, never retried
                }
                catch (Exception ex)
                {
                    var tag = ErrorClassifier.Classify(ex);
                    // Example: a timeout on attempt 1 waits 2 s, on attempt 2 it waits 4 s, and a
                    // failure on attempt 3 is rethrown. A tag not listed in IsWorthRetrying fails
                    // at once.
                    if (attempt >= MaxAttempts || !IsWorthRetrying(tag))
                    {
                        // An optional part that is not published makes the server answer
                        // 404; that is its normal state and stays out of the error log.
                        if (optional && tag == "NET_HTTP_404")
                        {
                            Logger.Info("Not published on the server: " + url);
                        }
                        else
                        {
                            Logger.Stage("DOWNLOAD", "FAIL attempt " + attempt + "/" + MaxAttempts
                                + " " + ErrorClassifier.Describe(ex, target) + " url=" + url);
                        }
                        // A bare throw keeps the original exception and stack trace for the
                        // caller.
                        throw;
                    }

                    var wait = attempt * 2000;
                    Logger.Warn("DOWNLOAD retry " + attempt + "/" + MaxAttempts + " in " + (wait / 1000)
                        + "s after " + tag + " - " + displayName);
                    Thread.Sleep(wait);
                }
            }
        }

        /// <summary>What another attempt can cure; any other tag fails at once.</summary>
        private static bool IsWorthRetrying(string tag)
        {
            // Server errors 500 and 502 to 504 are retried; any other HTTP code, 404 included, is
            // not.
            switch (tag)
            {
                case "NET_TIMEOUT":
                case "NET_CONNECTION":
                case "NET_INCOMPLETE":
                case "NET_DNS":
                case "NET_HTTP_500":
                case "NET_HTTP_502":
                case "NET_HTTP_503":
                case "NET_HTTP_504":
                case "IO_ERROR":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// One attempt: request the data, stream it into target.tmp, check its length and the
        /// catalog size, then move the temp file over target.
        /// </summary>
        private static void DownloadOnce(string url, string target, string displayName, Action<InstallProgress> report, Func<bool> canceled, long expectedBytes, int attempt)
        {
            var temp = target + ".tmp";
            // A temp file from an earlier attempt or run gives the offset to resume from; if its
            // length cannot be read, the download starts over.
            long resumeFrom = 0;
            try
            {
                if (File.Exists(temp))
                {
                    resumeFrom = new FileInfo(temp).Length;
                }
            }
            catch
            {
                resumeFrom = 0;
            }

            var request = WebRequest.Create(url);
            // Only HTTP requests get a range, timeouts, the proxy and a user agent; other schemes
            // keep WebRequest defaults.
            var http = request as HttpWebRequest;
            if (http != null)
            {
                if (resumeFrom > 0)
                {
                    // A dropped connection costs the lost part instead of the whole file.
                    http.AddRange(resumeFrom);
                }
                else
                {
                    // Fresh transfers ask for a smaller payload; cheap on text, moot on zips.
                    http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
                http.Timeout = ConnectTimeoutMs;
                http.ReadWriteTimeout = ReadTimeoutMs;
                http.Proxy = SharedProxy;
                http.KeepAlive = true;
                // The version shows three parts, such as 1.2.3.
                http.UserAgent = "Calvomex.WoWsModManager/" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }

            Logger.Stage("DOWNLOAD", "start attempt " + attempt + "/" + MaxAttempts
                + (resumeFrom > 0 ? " resume-from=" + resumeFrom : "")
                + (expectedBytes > 0 ? " expected=" + FormatSize(expectedBytes) : "") + " url=" + url);
            // Taken before the request, so the logged duration includes connecting.
            var began = Environment.TickCount;

            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException ex) when (((ex.Response as HttpWebResponse)?.StatusCode) == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // 416 means the requested offset lies past the end of the file. The temp file is
                // deleted and the same attempt starts again from zero, now without a Range header.
                Logger.Warn("DOWNLOAD range rejected, restarting from zero: " + displayName);
                ex.Response.Dispose();
                File.Delete(temp);
                DownloadOnce(url, target, displayName, report, canceled, expectedBytes, attempt);
                return;
            }
            using (response)
            using (var responseStream = response.GetResponseStream())
            {
                var httpResponse = response as HttpWebResponse;
                // A server that ignores the range answers 200 with the whole file; done then
                // starts at 0 and the temp file is overwritten instead of appended to.
                var resumed = resumeFrom > 0 && httpResponse != null && httpResponse.StatusCode == HttpStatusCode.PartialContent;
                var done = resumed ? resumeFrom : 0L;

                // ContentLength is -1 when unknown, and on a 206 it counts only the remaining
                // bytes. Example: 40 MB in the temp file and 60 MB sent give a total of 100 MB.
                var total = response.ContentLength;
                if (total > 0 && resumed)
                {
                    total += resumeFrom;
                }
                Logger.Stage("DOWNLOAD", "connected http=" + (httpResponse != null ? ((int)httpResponse.StatusCode).ToString() : "?")
                    + " length=" + (total > 0 ? FormatSize(total) : "unknown")
                    + (resumed ? " (resumed at " + FormatSize(resumeFrom) + ")" : "")
                    + " type=" + (response.ContentType ?? "?"));
                using (var fileStream = new FileStream(temp, resumed ? FileMode.Append : FileMode.Create))
                {
                    var buffer = new byte[80 * 1024];
                    long prevBytes = done;
                    var prevTime = Environment.TickCount;
                    var lastReport = prevTime;
                    double emaSpeed = 0;

                    int bytesRead;
                    while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each read; the temp file stays on disk, so a later call
                        // resumes from it.
                        if (canceled != null && canceled()) throw new OperationCanceledException("Download stopped: " + displayName);
                        fileStream.Write(buffer, 0, bytesRead);
                        done += bytesRead;

                        var now = Environment.TickCount;
                        // Progress goes out at most every 250 ms, with speed measured over the
                        // bytes since the last report.
                        if (now - lastReport >= 250)
                        {
                            var dt = now - prevTime;
                            if (dt > 0)
                            {
                                var instantSpeed = (done - prevBytes) * 1000.0 / dt;
                                // Exponential average, 70% old and 30% new; the first sample is
                                // taken as it is. Example: 1000 B/s and then a 2000 B/s sample
                                // give 1300 B/s.
                                emaSpeed = emaSpeed <= 0 ? instantSpeed : emaSpeed * 0.7 + instantSpeed * 0.3;
                            }
                            prevTime = now;
                            prevBytes = done;
                            lastReport = now;
                            if (report != null)
                            {
                                report(new InstallProgress
                                {
                                    Text = displayName,
                                    Done = done,
                                    Total = total > 0 ? total : 0,
                                    Speed = emaSpeed,
                                    Percent = total > 0 ? done * 100.0 / total : 0,
                                    EtaSeconds = total > done && emaSpeed > 0 ? (long)((total - done) / emaSpeed) : -1
                                });
                            }
                        }
                    }

                    // A reset can end the stream early without an IOException. The truncated
                    // file must not replace the target.
                    if (total > 0 && done < total)
                    {
                        // The temp file stays, so a further attempt resumes at its end.
                        throw new DownloadIncompleteException("Download ended early (" + FormatSize(done) + " of " + FormatSize(total) + "): " + displayName);
                    }
                    if (total <= 0)
                    {
                        Logger.Warn("DOWNLOAD server sent no content length, completeness cannot be verified from the transfer: " + displayName);
                    }

                    if (report != null)
                    {
                        // When the length was unknown, the final total is the number of bytes
                        // received.
                        report(new InstallProgress { Text = displayName, Done = done, Total = total > 0 ? total : done, Percent = 100 });
                    }
                }
                Interlocked.Add(ref _sessionBytes, done);

                // At least 1 ms, so the rate below never divides by zero.
                var elapsedMs = Math.Max(1, Environment.TickCount - began);
                Logger.Stage("DOWNLOAD", "done " + FormatSize(done) + " in " + elapsedMs + "ms (" + FormatSize((long)(done * 1000.0 / elapsedMs)) + "/s): " + displayName);
            }

            // The catalog says how big the package is; a proxy error page or a CDN change
            // is usually far off, while a few truncated megabytes still needs catching.
            VerifySize(temp, expectedBytes, displayName);

            // File.Move does not overwrite, so an existing target is deleted first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(temp, target);
        }

        internal static void VerifySize(string path, long expectedBytes, string displayName)
        {
            // Without a catalog size there is nothing to compare against.
            if (expectedBytes <= 0)
            {
                return;
            }

            long actual;
            try
            {
                actual = new FileInfo(path).Length;
            }
            catch
            {
                // A file whose length cannot be read passes unchecked.
                return;
            }

            // 2% of the expected size, at least 4 KB. Example: 10 MB expected allows about 205 KB
            // either way, while 100 KB expected allows 4 KB.
            var tolerance = Math.Max(4 * 1024, (long)(expectedBytes * 0.02));
            if (Math.Abs(actual - expectedBytes) <= tolerance)
            {
                Logger.Stage("VERIFY", "size ok " + FormatSize(actual) + " (expected " + FormatSize(expectedBytes) + "): " + displayName);
                return;
            }

            // A mismatched file must not reach the resume path on the next try.
            try { File.Delete(path); }
            catch { }
            Logger.Stage("VERIFY", "FAIL size mismatch: got " + FormatSize(actual) + ", catalog says " + FormatSize(expectedBytes) + ": " + displayName);
            throw new PackageSizeMismatchException("Downloaded file size does not match the catalog ("
                + FormatSize(actual) + " instead of " + FormatSize(expectedBytes) + "): " + displayName);
        }

        public static string FormatSize(long bytes)
        {
            // GB starts at 1000 MB, so 1048576000 bytes shows as 0.98 GB. Decimal separators
            // follow the current culture.
            if (bytes >= 1048576L * 1000L)
            {
                var gb = bytes / (1024.0 * 1024.0 * 1024.0);
                return gb.ToString("0.00") + " GB";
            }
            if (bytes >= 1048576)
            {
                // Math.Round rounds halves to even, so 2.5 MB shows as 2 MB and 1.5 MB also as 2
                // MB.
                return Math.Round(bytes / 1048576.0) + " MB";
            }
            if (bytes >= 1024)
            {
                return Math.Round(bytes / 1024.0) + " KB";
            }
            return bytes + " B";
        }

        public static string FormatEta(long seconds)
        {
            // Negative seconds show as 0:00.
            var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
            // Example: 65 seconds gives 1:05 and 3725 gives 1:02:05; hours are not wrapped at 24.
            return span.TotalHours >= 1
                ? String.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds)
                : String.Format("{0}:{1:00}", span.Minutes, span.Seconds);
        }
    }
}
