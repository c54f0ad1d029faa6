using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Calvomex.ModManager.Services.Wgc
{
    /// <summary>
    /// Game Center's SDK (wgc_api.dll). It is used to ask whether an account is signed in and
    /// which realm that account belongs to.
    ///
    /// The answer is about the signed-in account, not about the machine. The session is cached
    /// until <see cref="Invalidate"/> is called.
    /// </summary>
    public static class WgcApi
    {
        private const string Dll = "wgc_api";
        private const string WgcApiDllName = "wgc_api.dll";
        private const CallingConvention Convention = CallingConvention.StdCall;

        /// <summary>The API version passed to CreateGlobalInstance. It is also written to the log.</summary>
        private const long ApiVersion = 6192453782610466L;

        private const int MaxParts = 128;

        private const ulong RequirementUserLoggedIn = 4UL;

        private const uint WGCAPI_ERROR_CODE_SUCCESS = 0;
        private const uint WGCAPI_ERROR_CODE_VERSION_INCOMPATIBLE = 0x80EE0001;
        private const uint WGCAPI_ERROR_CODE_WGC_NOT_FOUND = 0x80EE0002;
        private const uint WGCAPI_ERROR_CODE_WGC_NOT_LAUNCHED = 0x80EE0003;
        private const uint WGCAPI_ERROR_CODE_CANT_LAUNCH_WGC = 0x80EE0004;
        private const uint WGCAPI_ERROR_CODE_WGC_LAUNCH_REQUESTED = 0x80EE0005;
        private const uint WGCAPI_ERROR_CODE_GAME_NOT_IMPORTED = 0x80EE0006;
        private const uint WGCAPI_ERROR_CODE_CANT_IMPORT_GAME = 0x80EE0007;
        private const uint WGCAPI_ERROR_CODE_GAME_IMPORT_REQUESTED = 0x80EE0008;

        private static string _lastSeen;
        private static WgcAccountInfo _session;

        [DllImport(Dll, CallingConvention = Convention, EntryPoint = "binding_WGCApiCreateGlobalInstance")]
        private static extern uint binding_WGCApiCreateGlobalInstance(long version);

        [DllImport(Dll, CallingConvention = Convention, EntryPoint = "binding_WGCApiFreeGlobalInstance")]
        private static extern uint binding_WGCApiFreeGlobalInstance();

        [DllImport(Dll, CallingConvention = Convention, EntryPoint = "binding_WGCApiPrepare")]
        private static extern uint binding_WGCApiPrepare(ref PrepareRequirements configuration);

        [DllImport(Dll, CallingConvention = Convention, EntryPoint = "binding_WGCApiIsWGCInstalled")]
        private static extern uint binding_WGCApiIsWGCInstalled(ref int installed);

        [DllImport(Dll, CallingConvention = Convention, EntryPoint = "binding_WGCApiIsLaunchedFromWgc")]
        private static extern uint binding_WGCApiIsLaunchedFromWgc(ref int fromWgc);

        [DllImport(Dll, CallingConvention = Convention, EntryPoint = "binding_WGCApiGetLoginInfo")]
        private static extern uint binding_WGCApiGetLoginInfo(ref LoginInfo loginInfo);

        [DllImport(Dll, CallingConvention = Convention, EntryPoint = "binding_WGCApiGetInstalledParts")]
        private static extern uint binding_WGCApiGetInstalledParts(
            [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 1)]
            PartId[] parts,
            UInt32 maxCount,
            ref UInt32 count);

        /// <summary>Loads the DLL explicitly. A missing dependency then shows up as a reason we can log,
        /// not as an EntryPointNotFoundException thrown from deep inside a call.</summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetDllDirectory")]
        private static extern bool SetDllDirectory(string path);

        /// <summary>
        /// Forget the cached session, so the next Query asks Game Center again.
        ///
        /// The cache is not keyed by the path the caller passes in. Without this, the first account
        /// reported would be handed back for every folder after it.
        /// </summary>
        public static void Invalidate()
        {
            lock (Gate)
                _session = null;
        }

        /// <summary>
        /// The logged-in account for the installed client.
        /// </summary>
        /// <param name="clientPath">The folder holding wgc_api.dll.</param>
        public static WgcAccountInfo Query(string clientPath)
        {
            lock (Gate)
            {
                var hasApi = !string.IsNullOrEmpty(clientPath)
                    && System.IO.File.Exists(System.IO.Path.Combine(clientPath, WgcApiDllName));

                // A cached answer is only reused for a client that could actually have produced one.
                if (_session != null && hasApi)
                    return _session;

                if (!hasApi)
                {
                    Logger.Stage("WGC", "skip: no wgc_api.dll in " + Safe(clientPath) + " (not a Game Center install) - realm will come from the client files");
                    return new WgcAccountInfo { Failure = "wgc_api.dll not present" };
                }

                var info = QueryUncached(clientPath);
                if (info.Answered)
                    _session = info;
                return info;
            }
        }

        private static WgcAccountInfo QueryUncached(string clientPath)
        {
            var info = new WgcAccountInfo();
            if (!Load(System.IO.Path.Combine(clientPath ?? string.Empty, WgcApiDllName)))
            {
                info.Failure = "wgc_api.dll could not be loaded";
                return info;
            }

            // Each call is logged with the value it returned, including the unsuccessful ones.
            try
            {
                var code = binding_WGCApiCreateGlobalInstance(ApiVersion);
                Logger.Stage("WGC", "CreateGlobalInstance(version=" + ApiVersion + ") -> " + Describe(code));

                if (code != WGCAPI_ERROR_CODE_SUCCESS)
                {
                    info.Failure = Describe(code);
                    return info;
                }

                try
                {
                    LogEnvironment();

                    // Prepare is always attempted. It is not guarded by IsWGCInstalled.
                    //
                    // It may fail when nobody is signed in to Game Center. The login info is read
                    // afterwards anyway, because the account is found there.
                    var requirements = new PrepareRequirements
                    {
                        Requirements = RequirementUserLoggedIn,
                        IsMandatory = 0, // never raise a popup at the player
                    };

                    var prepareCode = binding_WGCApiPrepare(ref requirements);
                    Logger.Stage("WGC", "Prepare(UserLoggedIn, mandatory=no) -> " + Describe(prepareCode));

                    LoginInfo login = default(LoginInfo);
                    var loginCode = binding_WGCApiGetLoginInfo(ref login);
                    Logger.Stage("WGC", "GetLoginInfo -> " + Describe(loginCode));

                    if (loginCode == WGCAPI_ERROR_CODE_SUCCESS)
                    {
                        info.Answered = true;
                        info.Realm = (login.RealmId ?? string.Empty).Trim().ToUpperInvariant();
                        info.GameId = (login.GameId ?? string.Empty).Trim();
                        info.AccountId = login.WgId;

                        Logger.Stage("WGC", "account: realm=" + Show(info.Realm)
                            + " gameId=" + Show(info.GameId)
                            + " accountId=" + info.AccountId
                            + (info.IsLoggedIn ? "" : " (NOBODY LOGGED IN)"));

                        ReportChange(info);
                    }
                    else
                    {
                        info.Failure = Describe(loginCode);
                    }

                    ReadParts(info);
                }
                finally
                {
                    var freeCode = binding_WGCApiFreeGlobalInstance();
                    Logger.Stage("WGC", "FreeGlobalInstance -> " + Describe(freeCode));
                }
            }
            catch (Exception ex)
            {
                info.Answered = false;
                info.Failure = ex.Message;
                Logger.Error("WGC API call failed for " + Safe(clientPath), ex);
            }

            return info;
        }

        /// <summary>
        /// Loads wgc_api.dll from the client folder by its full path.
        ///
        /// The DLL must be found in its own folder. For that reason the directory is added only
        /// while the DLL loads. If it stayed set, it would also redirect the loading of anything
        /// this process pulls in afterwards.
        /// </summary>
        private static bool Load(string library)
        {
            var directory = System.IO.Path.GetDirectoryName(library) ?? string.Empty;

            // Each library is loaded once, not once per call.
            if (LoadedLibraries.Contains(library))
                return true;

            try
            {
                SetDllDirectory(directory);

                if (LoadLibrary(library) == IntPtr.Zero)
                {
                    var code = Marshal.GetLastWin32Error();
                    Logger.Warn("WGC LoadLibrary failed (win32 " + code + "): " + Safe(library));
                    return false;
                }

                LoadedLibraries.Add(library);
                Logger.Stage("WGC", "loaded " + Safe(library) + " (" + LibraryVersion(library) + ")");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("WGC LoadLibrary threw for " + Safe(library), ex);
                return false;
            }
            finally
            {
                SetDllDirectory(null);
            }
        }

        private static void ReadParts(WgcAccountInfo info)
        {
            try
            {
                var parts = new PartId[MaxParts];
                uint count = 0;

                var code = binding_WGCApiGetInstalledParts(parts, MaxParts, ref count);
                if (code != WGCAPI_ERROR_CODE_SUCCESS)
                {
                    Logger.Stage("WGC", "GetInstalledParts -> " + Describe(code));
                    return;
                }

                for (var i = 0; i < count && i < parts.Length; i++)
                {
                    var name = (parts[i].Data ?? string.Empty).Trim();
                    if (name.Length > 0)
                        info.Parts.Add(name);
                }

                Logger.Stage("WGC", "GetInstalledParts -> OK, " + info.Parts.Count + " part(s): "
                    + string.Join(", ", info.Parts));
            }
            catch (Exception ex)
            {
                Logger.Error("WGC GetInstalledParts failed", ex);
            }
        }

        private static void LogEnvironment()
        {
            try
            {
                int installed = 0;
                var code = binding_WGCApiIsWGCInstalled(ref installed);
                Logger.Stage("WGC", "IsWGCInstalled -> " + Describe(code) + ", installed=" + installed
                    + "  (informational only)");

                int fromWgc = 0;
                var fromWgcCode = binding_WGCApiIsLaunchedFromWgc(ref fromWgc);
                Logger.Stage("WGC", "IsLaunchedFromWgc -> " + Describe(fromWgcCode) + ", fromWgc=" + fromWgc
                    + "  (informational only)");
            }
            catch (Exception ex)
            {
                Logger.Warn("WGC environment probe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs when the account that Game Center reports has changed since the last query in
        /// this process.
        /// </summary>
        private static void ReportChange(WgcAccountInfo info)
        {
            var signature = info.Realm + " / account " + info.AccountId;
            if (_lastSeen == null)
            {
                _lastSeen = signature;
                return;
            }
            if (string.Equals(_lastSeen, signature, System.StringComparison.OrdinalIgnoreCase))
                return;

            var previous = _lastSeen;
            _lastSeen = signature;

            Logger.Block("Game Center account switched", new[]
            {
                "before : realm " + previous,
                "now    : realm " + signature,
                "The realm decides which build the account may play, so the",
                "version the manager installs against can change with it."
            });
        }

        private static string LibraryVersion(string library)
        {
            try
            {
                var value = System.Diagnostics.FileVersionInfo.GetVersionInfo(library).FileVersion;
                return string.IsNullOrWhiteSpace(value) ? "version unknown" : "v" + value.Trim();
            }
            catch
            {
                return "version unreadable";
            }
        }

        private static string Describe(uint code)
        {
            switch (code)
            {
                case WGCAPI_ERROR_CODE_SUCCESS:
                    return "OK";
                case WGCAPI_ERROR_CODE_VERSION_INCOMPATIBLE:
                    return "VERSION_IS_INCOMPATIBLE";
                case WGCAPI_ERROR_CODE_WGC_NOT_FOUND:
                    return "WGC_IS_NOT_FOUND";
                case WGCAPI_ERROR_CODE_WGC_NOT_LAUNCHED:
                    return "WGC_IS_NOT_LAUNCHED";
                case WGCAPI_ERROR_CODE_CANT_LAUNCH_WGC:
                    return "CANT_LAUNCH_WGC";
                case WGCAPI_ERROR_CODE_WGC_LAUNCH_REQUESTED:
                    return "WGC_LAUNCH_REQUESTED";
                case WGCAPI_ERROR_CODE_GAME_NOT_IMPORTED:
                    return "GAME_IS_NOT_IMPORTED";
                case WGCAPI_ERROR_CODE_CANT_IMPORT_GAME:
                    return "CANT_IMPORT_GAME";
                case WGCAPI_ERROR_CODE_GAME_IMPORT_REQUESTED:
                    return "GAME_IMPORT_REQUESTED";
                default:
                    return "0x" + code.ToString("X8");
            }
        }

        private static string Show(string value)
        {
            return string.IsNullOrEmpty(value) ? "<empty>" : "'" + value + "'";
        }

        /// <summary>Replaces control and non-ASCII characters with '?' so that a path prints cleanly in the log.</summary>
        private static string Safe(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "<none>";
            try
            {
                var sb = new System.Text.StringBuilder(path.Length);
                foreach (var ch in path)
                    sb.Append(ch < 32 || ch > 126 ? '?' : ch);
                return sb.ToString();
            }
            catch { return "<unprintable path>"; }
        }

        // One entry per distinct library path (case-insensitive), for the life of the process.
        private static readonly HashSet<string> LoadedLibraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Serialises access to the cached session.</summary>
        private static readonly object Gate = new object();

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LoginInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string RealmId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string UserName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string GameId;

            public UInt64 WgId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PartId
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Data;
        }

        private struct PrepareRequirements
        {
            public UInt64 Requirements;
            public Int32 IsMandatory;
        }

        public class WgcAccountInfo
        {
            /// <summary>The realm the logged-in account belongs to, in upper case.</summary>
            public string Realm { get; set; } = string.Empty;
            public string GameId { get; set; } = string.Empty;
            public UInt64 AccountId { get; set; }

            /// <summary>False when a call failed outright. The reason is in <see cref="Failure"/>.</summary>
            public bool Answered { get; set; }

            /// <summary>
            /// True when Game Center reports a signed-in account.
            ///
            /// GetLoginInfo can return success with an account id of 0. That means the API did
            /// answer, and its answer is that nobody is signed in.
            /// </summary>
            public bool IsLoggedIn
            {
                get { return AccountId != 0; }
            }

            /// <summary>The installed parts, as returned by the SDK.</summary>
            public List<string> Parts { get; } = new List<string>();

            public string Failure { get; set; } = string.Empty;
        }
    }

}
