/*
 * Maps exceptions to fixed upper-case category codes and builds a one-line report from them.
 * Classify tests specific exception types in a fixed order and reads WebException status values
 * through ClassifyWeb. For other IOExceptions it reads the win32 code in the HRESULT, and for
 * anything unmatched it recurses into the inner exception. Describe adds the message, a fixed
 * English hint for known categories and, for FILE_LOCKED with a path, the process names
 * FileLockInfo reports.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Authentication;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// Turns a raw exception into a stable, language-free category plus a short Windows-side cause.
    /// </summary>
    public static class ErrorClassifier
    {
        // win32 codes that Marshal.GetHRForException leaves in the low word of the HRESULT
        private const int ErrorFileNotFound = 2;
        private const int ErrorPathNotFound = 3;
        private const int ErrorAccessDenied = 5;
        private const int ErrorSharingViolation = 32;
        private const int ErrorLockViolation = 33;
        private const int ErrorHandleDiskFull = 39;
        private const int ErrorDiskFull = 112;

        /// <summary>Stable category code with no spaces or language.</summary>
        public static string Classify(Exception exception, string fallback = "UNKNOWN")
        {
            // A null exception returns fallback; fallback is also the result when the
            // inner-exception chain runs out without a match.
            if (exception == null) { return fallback; }

            // Also covers subclasses such as TaskCanceledException.
            if (exception is OperationCanceledException) { return "CANCELED"; }
            // Order matters: these IOException subclasses are tested before the generic
            // IOException branch below, so they keep their own codes instead of going through
            // win32 codes.
            if (exception is PackageSizeMismatchException) { return "PACKAGE_MISMATCH"; }
            if (exception is DownloadIncompleteException) { return "NET_INCOMPLETE"; }
            if (exception is System.IO.PathTooLongException) { return "PATH_TOO_LONG"; }
            if (exception is UnauthorizedAccessException) { return "ACCESS_DENIED"; }
            if (exception is System.IO.DirectoryNotFoundException
                || exception is System.IO.FileNotFoundException) { return "PATH_NOT_FOUND"; }

            if (exception is WebException web) { return ClassifyWeb(web); }
            if (exception is AuthenticationException) { return "NET_TLS"; }
            if (exception is System.IO.InvalidDataException) { return "ARCHIVE_CORRUPT"; }

            // SharpCompress has no common base class, match by namespace
            if ((exception.GetType().FullName ?? string.Empty).StartsWith("SharpCompress", StringComparison.Ordinal))
            {
                return "ARCHIVE_CORRUPT";
            }

            // Any remaining IOException ends here and never falls through to its inner exception;
            // unknown win32 codes give IO_ERROR.
            if (exception is System.IO.IOException)
            {
                switch (Win32Code(exception))
                {
                    case ErrorHandleDiskFull:
                    case ErrorDiskFull:
                        return "DISK_FULL";
                    case ErrorSharingViolation:
                    case ErrorLockViolation:
                        return "FILE_LOCKED";
                    case ErrorAccessDenied:
                        return "ACCESS_DENIED";
                    case ErrorFileNotFound:
                    case ErrorPathNotFound:
                        return "PATH_NOT_FOUND";
                }
                return "IO_ERROR";
            }

            // Non-IO exceptions not matched above are classified by their inner exception,
            // recursively; for example, a wrapper around a WebException yields a NET_ code.
            return exception.InnerException != null ? Classify(exception.InnerException, fallback) : fallback;
        }

        private static string ClassifyWeb(WebException exception)
        {
            switch (exception.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return "NET_DNS";
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return "NET_PROXY";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return "NET_TLS";
                case WebExceptionStatus.Timeout:
                    return "NET_TIMEOUT";
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    return "NET_CONNECTION";
                case WebExceptionStatus.ProtocolError:
                    // Carries the numeric status when an HTTP response is present, e.g. 404 gives
                    // NET_HTTP_404.
                    return exception.Response is HttpWebResponse response
                        ? "NET_HTTP_" + (int)response.StatusCode
                        : "NET_HTTP";
                default:
                    // Statuses not listed become NET_ plus the upper-cased enum name, e.g.
                    // RequestCanceled gives NET_REQUESTCANCELED.
                    return "NET_" + exception.Status.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Category plus a short reason, and for a lock the processes holding the file.
        /// path is optional - without it FILE_LOCKED carries no holder names.
        /// </summary>
        public static string Describe(Exception exception, string path = null, string fallback = "UNKNOWN")
        {
            // Builds text such as 'DISK_FULL: <message> [no free space on the target drive]'; a
            // null exception gives the fallback followed by 'no message'.
            string category = Classify(exception, fallback);
            string text = category + ": " + (exception?.Message ?? "no message");

            string hint = Hint(category);
            if (hint != null)
            {
                text += " [" + hint + "]";
            }

            // Only FILE_LOCKED with a path queries the Restart Manager, and an empty holder list
            // adds nothing.
            if (category == "FILE_LOCKED" && !string.IsNullOrEmpty(path))
            {
                System.Collections.Generic.List<string> holders = FileLockInfo.GetLockingProcesses(path);
                if (holders.Count > 0)
                {
                    text += " held by: " + string.Join(", ", holders);
                }
            }

            return text;
        }

        /// <summary>
        /// Returns null for categories without a hint, such as UNKNOWN, CANCELED, IO_ERROR and any
        /// HTTP or other NET_ code not listed.
        /// </summary>
        private static string Hint(string tag)
        {
            switch (tag)
            {
                case "NET_DNS":
                    return "no DNS resolution - offline, DNS server or firewall";
                case "NET_TLS":
                    return "TLS handshake failed - old Windows without TLS 1.2 updates, or an antivirus/proxy intercepting HTTPS";
                case "NET_TIMEOUT":
                    return "server did not answer in time";
                case "NET_PROXY":
                    return "proxy could not be reached or rejected the request";
                case "NET_CONNECTION":
                    return "connection dropped - unstable link, firewall or antivirus";
                case "NET_INCOMPLETE":
                    return "transfer ended before the whole file arrived";
                case "DISK_FULL":
                    return "no free space on the target drive";
                case "FILE_LOCKED":
                    return "another process holds the file - game, launcher or antivirus";
                case "ACCESS_DENIED":
                    return "permissions or an antivirus blocking the write";
                case "PATH_TOO_LONG":
                    return "path over the Windows limit - game installed too deep";
                case "ARCHIVE_CORRUPT":
                    return "package damaged or incompletely downloaded";
                case "PACKAGE_MISMATCH":
                    return "the file on the server is not the one the catalog describes";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Takes the low 16 bits of the HRESULT; for 0x8007xxxx values this is the win32 error,
        /// e.g. 0x80070020 gives 32, a sharing violation. Any failure returns 0, which matches no
        /// case and so yields IO_ERROR.
        /// </summary>
        private static int Win32Code(Exception exception)
        {
            try
            {
                return Marshal.GetHRForException(exception) & 0xFFFF;
            }
            catch
            {
                return 0;
            }
        }
    }
}
