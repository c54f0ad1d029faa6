/*
 * Finds installed game clients, reads their version, active bin folder and region, and starts or
 * stops client and Game Center processes. Detect gathers candidates from Game Center preferences
 * and app folders, Epic manifests, uninstall registry keys and Steam libraries in that order;
 * Build turns each path into a DetectedClient through NormalizePath, so a folder counts only if it
 * holds the brand's marker file or executable. Version lookups try the bin executables first, then
 * game_info.xml, then preferences.xml, and use "?" when nothing can be read. The public MaxGameBin
 * and MaxGameVersion settings hold back bins newer than the catalog covers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Calvomex.ModManager.Services.Diagnostics;
using Calvomex.ModManager.Services.Wgc;
using Microsoft.Win32;

namespace Calvomex.ModManager.Services
{
	public static class GameClientService
	{
		/// <summary>
		/// Returns true only when this call launched Game Center. It returns false when a wgc
		/// process already runs, when the client is not a Game Center install, when no executable
		/// is found, or when starting it throws.
		/// </summary>
		public static bool EnsureGameCenterRunning(string clientPath)
		{
			try
			{
				if (Process.GetProcessesByName("wgc").Length > 0)
				{
					return false;
				}

				// The check runs a full Detect, so this call walks every install source and builds
				// a DetectedClient for each.
				if (!IsGameCenterClient(clientPath))
				{
					return false;
				}

				string executable = GameCenterExecutable();
				if (executable == null)
				{
					Logger.Info("Game Center is not running and its executable was not found");
					return false;
				}

				Logger.Info("Game Center is not running - starting it so the game can pick up the session");
				Process.Start(new ProcessStartInfo
				{
					FileName = executable,
					UseShellExecute = true,
					WindowStyle = ProcessWindowStyle.Minimized
				});
				return true;
			}
			catch (Exception e)
			{
				Logger.Error("Could not start Game Center", e);
				return false;
			}
		}

		/// <summary>
		/// Compares full paths without a trailing separator and ignoring case, so "C:\Games\X\" and
		/// "c:\games\x" match. The first detected client with that path decides, and only a Source
		/// starting with "WGC" counts, which covers both "WGC" and "WGC360".
		/// </summary>
		private static bool IsGameCenterClient(string clientPath)
		{
			if (string.IsNullOrEmpty(clientPath))
			{
				return false;
			}
			try
			{
				string wanted = Path.GetFullPath(clientPath).TrimEnd(Path.DirectorySeparatorChar);
				foreach (DetectedClient client in Detect())
				{
					if (client?.Path == null)
					{
						continue;
					}
					string found = Path.GetFullPath(client.Path).TrimEnd(Path.DirectorySeparatorChar);
					if (found.Equals(wanted, StringComparison.OrdinalIgnoreCase))
					{
						string source = client.Source ?? string.Empty;
						return source.StartsWith("WGC", StringComparison.OrdinalIgnoreCase);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Warn("Could not tell whether the client belongs to Game Center: " + e.Message);
			}
			return false;
		}

		/// <summary>
		/// The registered wgc: protocol command comes first; for a command like "\"C:\A\wgc.exe\"
		/// \"%1\"" the first quoted part is taken, and an unquoted command is cut at its first
		/// space. If no existing file comes out of that, the fixed path under CommonApplicationData
		/// is tried, and null means neither exists.
		/// </summary>
		private static string GameCenterExecutable()
		{
			try
			{
				using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"wgc\shell\open\command"))
				{
					string command = key?.GetValue(null) as string;
					if (!string.IsNullOrEmpty(command))
					{
						Match quoted = Regex.Match(command, "\"([^\"]+)\"");
						string path = quoted.Success ? quoted.Groups[1].Value : command.Split(' ')[0];
						if (File.Exists(path))
						{
							return path;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Warn("Reading the wgc: protocol failed: " + e.Message);
			}

			string common = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"Wargaming.net", "GameCenter", "wgc.exe");
			return File.Exists(common) ? common : null;
		}

		/// <summary>
		/// Matches processes by the brand executable's name and counts one only if its module path
		/// lies inside clientPath. A trailing separator is appended so that "C:\Game" does not
		/// match "C:\Game2\...".
		/// </summary>
		public static bool IsClientRunning(string clientPath)
		{
			string processName = Path.GetFileNameWithoutExtension(Brand.GameClientExe);
			foreach (Process process in Process.GetProcessesByName(processName))
			{
				try
				{
					string path = process.MainModule?.FileName;
					if (path != null && path.StartsWith(clientPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
				catch
				{
					// A process whose main module cannot be read counts as running, so the answer
					// leans toward "running" rather than missing a live client.
					return true;
				}
			}
			return false;
		}

		public static bool CloseClient(string clientPath)
		{
			string processName = Path.GetFileNameWithoutExtension(Brand.GameClientExe);
			foreach (Process process in Process.GetProcessesByName(processName))
			{
				// Only the target client is closed; a process whose path cannot be read may be it
				string path = null;
				// A failed path read leaves path null, and the check below then lets the process
				// through to be closed.
				try { path = process.MainModule?.FileName; } catch { }
				if (path != null && !path.StartsWith(clientPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				try
				{
					// CloseMainWindow asks the client to exit normally and gets 8 seconds; only
					// then is it killed, with another 5 seconds to end.
					process.CloseMainWindow();
					if (!process.WaitForExit(8000))
					{
						process.Kill();
						process.WaitForExit(5000);
					}
				}
				catch (Exception e)
				{
					Logger.Error("Failed to close the game client", e);
				}
			}

			// The result comes from IsClientRunning, so a process whose path is unreadable still
			// makes this return false.
			bool closed = !IsClientRunning(clientPath);
			Logger.Info(closed ? "Game client closed for install" : "Game client is STILL running");
			return closed;
		}

		/// <summary>
		/// Gathers clients from all sources, keeping the first record for each normalized folder,
		/// so earlier sources win: Game Center preferences, Game Center app folders, Epic,
		/// uninstall registry, then Steam.
		/// </summary>
		public static List<DetectedClient> Detect()
		{
			List<DetectedClient> clients = new List<DetectedClient>();
			HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// Runs before the detector calls below, each of which calls ReadRegion and so
			// WgcApi.Query through Build.
			WgcApi.Invalidate();

			// Each detector method runs in full right here and returns a finished list; Concat
			// only chains those lists.
			IEnumerable<DetectedClient> all = DetectWgcPreferences()
				.Concat(DetectWgc())
				.Concat(DetectEpic())
				.Concat(DetectUninstallRegistry())
				.Concat(DetectSteam());

			foreach (DetectedClient client in all)
			{
				// Build has already normalized these paths, so this call mainly yields the key
				// used for duplicate checks.
				string normalized = NormalizePath(client.Path);
				if (normalized == null)
				{
					continue;
				}
				if (!seen.Add(normalized))
				{
					// Duplicates are dropped, but Steam comes after Registry in the order, so a
					// Steam duplicate can only change the Source of a record that the registry
					// found first.
					if (client.Source == "Steam")
					{
						// Same folder found twice: a record that came from the registry is marked as a Steam install
						DetectedClient existing = clients.FirstOrDefault(found => string.Equals(found.Path, normalized, StringComparison.OrdinalIgnoreCase));
						if (existing != null && existing.Source == "Registry")
						{
							existing.Source = "Steam";
						}
					}
					continue;
				}
				client.Path = normalized;
				clients.Add(client);
			}

			Logger.Info("Client detection finished: " + clients.Count + " client(s) found");
			return clients;
		}

		/// <summary>
		/// Prefers a client found in up to four parent folders of the chosen path over the path
		/// itself. It returns null when neither holds a recognised client.
		/// </summary>
		public static DetectedClient FromFolder(string path)
		{
			string normalized = ClientAbove(path) ?? NormalizePath(path);
			if (normalized == null)
			{
				return null;
			}

			return new DetectedClient
			{
				Path = normalized,
				Version = ModsVersion(normalized),
				DisplayVersion = DisplayVersion(normalized),
				Region = ReadRegion(normalized),
				Source = "Manual"
			};
		}

		/// <summary>
		/// Any exception from the version-folder lookup becomes "?".
		/// </summary>
		public static string ModsVersion(string gamePath)
		{
			try
			{
				return InstallService.DetectVersionFolder(gamePath);
			}
			catch
			{
				return "?";
			}
		}

		public static string DisplayVersion(string gamePath)
		{
			if (!Brand.VersionDiffersFromFolder)
			{
				return ModsVersion(gamePath);
			}

			string actual = ReadClientVersion(gamePath);
			if (string.IsNullOrEmpty(actual) || actual == "?")
			{
				return ModsVersion(gamePath);
			}

			string[] parts = actual.Split('.');
			if (parts.Length == 4 && parts[3] == "0")
			{
				return string.Join(".", parts, 0, 3);
			}

			return actual;
		}

		/// <summary>
		/// Takes the first dotted number of three or four parts in version.xml, or "?" if the file
		/// has none.
		/// </summary>
		public static string ReadVersion(string gamePath)
		{
			try
			{
				string versionFile = Path.Combine(gamePath, "version.xml");
				if (File.Exists(versionFile))
				{
					Match match = Regex.Match(File.ReadAllText(versionFile), @"\d+\.\d+\.\d+(\.\d+)?");
					return match.Success ? match.Value : "?";
				}

				// Without version.xml the version is taken from the res_mods path recorded in these files
				string[] files = {
					Brand.ClientRootMarker, Brand.DownloadLogFile
				};
				// Empty brand entries are skipped, and a name that appears twice is read only
				// once.
				foreach (string file in files.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase))
				{
					string path = Path.Combine(gamePath, file);
					if (File.Exists(path))
					{
						string version = ReadVersionFromPaths(path);
						if (version != null)
						{
							return version;
						}
					}
				}

				return "?";
			}
			catch
			{
				return "?";
			}
		}

		/// <summary>
		/// Reads only the first line that contains the brand's field name and has a &lt;Path&gt;
		/// tag, then returns that path's last folder if it is a version. For
		/// "&lt;Path&gt;res_mods/1.2.3/&lt;/Path&gt;" the trailing slash goes, "1.2.3" follows the
		/// last slash, and it matches; a last folder like "mods" gives null.
		/// </summary>
		private static string ReadVersionFromPaths(string pathsFile)
		{
			string field = Brand.DownloadLogField;
			try
			{
				foreach (string line in File.ReadAllLines(pathsFile))
				{
					if (line.IndexOf(field, StringComparison.OrdinalIgnoreCase) < 0)
					{
						continue;
					}
					Match pathTag = Regex.Match(line, @"<Path>(.*?)</Path>", RegexOptions.IgnoreCase);
					if (pathTag.Success)
					{
						string last = pathTag.Groups[1].Value.Trim().TrimEnd('/', '\\');
						int slash = last.LastIndexOfAny(new[] { '/', '\\' });
						if (slash >= 0)
						{
							last = last.Substring(slash + 1);
						}
						return Regex.IsMatch(last, @"^\d+(\.\d+){1,3}$") ? last : null;
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error("Failed to read the version from " + pathsFile, e);
			}
			return null;
		}

		/// <summary>
		/// An answered account query with a realm wins; otherwise the region comes from files in
		/// the client folder.
		/// </summary>
		private static string ReadRegion(string gamePath)
		{
			WgcApi.WgcAccountInfo account = WgcApi.Query(gamePath);
			if (account.Answered && !string.IsNullOrEmpty(account.Realm))
			{
				return account.Realm;
			}
			return ReadRegionFromFiles(gamePath);
		}

		private static string ReadRegionFromFiles(string gamePath)
		{
			// A realm file written next to the client comes first
			try
			{
				string currentRealm = Path.Combine(gamePath, Brand.CurrentRealmFile);
				if (File.Exists(currentRealm))
				{
					string value = File.ReadAllText(currentRealm).Trim().ToUpperInvariant();
					// Only two to six uppercase letters or digits are accepted; any other content
					// falls through to preferences.xml.
					if (Regex.IsMatch(value, @"^[A-Z0-9]{2,6}$"))
					{
						return value;
					}
				}
			}
			catch (Exception e)
			{
				Logger.Warn("Cannot read " + Brand.CurrentRealmFile + ": " + e.Message);
			}

			// Then the last word of the active server in preferences.xml, then the content ID in game_info.xml
			try
			{
				string preferences = Path.Combine(gamePath, "preferences.xml");
				if (File.Exists(preferences))
				{
					Match match = Regex.Match(File.ReadAllText(preferences), @"<active_server>\s*([^<]+?)\s*</active_server>", RegexOptions.IgnoreCase);
					if (match.Success)
					{
						// For "<active_server>Alpha XY</active_server>" the last word, "XY",
						// becomes the realm.
						string[] words = match.Groups[1].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
						if (words.Length > 0)
						{
							string realm = words[words.Length - 1].ToUpperInvariant();
							// The game's short name is not a realm
							if (realm != Brand.GameId.ToUpperInvariant())
							{
								return realm;
							}
						}
					}
				}
			}
			catch
			{
			}

			// The id in the marker file is split on dots and its second part is used, so
			// "prefix.XY.rest" gives "XY". A result equal to Brand.Realm, a missing file, or an id
			// with fewer than two parts gives an empty string.
			try
			{
				string gameInfo = Path.Combine(gamePath, Brand.ClientRootMarker);
				if (!File.Exists(gameInfo))
				{
					return string.Empty;
				}
				string id = XDocument.Load(gameInfo).Descendants("id").FirstOrDefault()?.Value ?? string.Empty;
				string[] parts = id.Split('.');
				if (parts.Length >= 2)
				{
					string candidate = parts[1].Trim().ToUpperInvariant();
					return candidate == Brand.Realm ? string.Empty : candidate;
				}
				return string.Empty;
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Starts at the parent of the chosen folder, not the folder itself, and returns the first
		/// ancestor that NormalizePath accepts, checking four levels at most.
		/// </summary>
		private static string ClientAbove(string path)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(path))
				{
					return null;
				}

				// Look for the client in up to four parent folders of the chosen one
				DirectoryInfo directory = Directory.GetParent(Path.GetFullPath(path.Trim().TrimEnd('\\', '/')));
				for (int i = 0; i < 4 && directory != null; i++, directory = directory.Parent)
				{
					string normalized = NormalizePath(directory.FullName);
					if (normalized != null)
					{
						return normalized;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Returns the full path without trailing separators when the folder holds a client of this
		/// brand, and null otherwise or on any exception. If the witness file is present the game
		/// check decides; if not, an executable directly inside the folder or under bin\*\bin64 is
		/// enough.
		/// </summary>
		private static string NormalizePath(string path)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(path))
				{
					return null;
				}
				string full = Path.GetFullPath(path.Trim().TrimEnd('\\', '/'));
				// A brand without game_info.xml is recognised by its executable alone
				string witness = string.IsNullOrEmpty(Brand.ClientRootMarker) ? Brand.GameClientExe : Brand.ClientRootMarker;
				if (File.Exists(Path.Combine(full, witness)))
				{
					return IsOurGame(full) ? full : null;
				}
				return FindGameExe(full) != null ? full : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// When the marker file has a non-empty id, its prefix alone decides. An unreadable file or
		/// an empty id falls back to finding the executable.
		/// </summary>
		private static bool IsOurGame(string gamePath)
		{
			// Without a content ID every client counts as ours
			if (string.IsNullOrEmpty(Brand.ClientGameIdPrefix))
			{
				return true;
			}
			try
			{
				string gameInfo = Path.Combine(gamePath, Brand.ClientRootMarker);
				string contentId = XDocument.Load(gameInfo).Descendants("id").FirstOrDefault()?.Value;
				if (!string.IsNullOrWhiteSpace(contentId))
				{
					return contentId.Trim().StartsWith(Brand.ClientGameIdPrefix, StringComparison.OrdinalIgnoreCase);
				}
			}
			catch
			{
			}
			return FindGameExe(gamePath) != null;
		}

		/// <summary>
		/// Looks for the executable directly in the folder first, then in the bin64 folder of each
		/// bin subfolder. It returns the first hit in the order Directory.GetDirectories gives,
		/// which need not be the newest bin.
		/// </summary>
		public static string FindGameExe(string gamePath)
		{
			try
			{
				string direct = Path.Combine(gamePath, Brand.GameClientExe);
				if (File.Exists(direct))
				{
					return direct;
				}

				string binDir = Path.Combine(gamePath, "bin");
				if (!Directory.Exists(binDir))
				{
					return null;
				}

				foreach (string binSubDir in Directory.GetDirectories(binDir))
				{
					string exe = Path.Combine(binSubDir, "bin64", Brand.GameClientExe);
					if (File.Exists(exe))
					{
						return exe;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		// The bin folder the client runs: read from the executables, otherwise from the recorded
		// versions, where a bin above MaxGameBin is brought back to the build the catalog covers.
		public static string ReadActiveBin(string gamePath)
		{
			string fromExecutables = BinFromExecutables(gamePath);
			if (fromExecutables != null)
			{
				return fromExecutables;
			}

			Logger.Warn(Describe(gamePath) + ": no bin executable could be read, falling back to the declared version");
			// The catalog cap is applied only on this fallback path; a bin chosen from the
			// executables is already limited by MaxGameVersion.
			return CapToCatalog(gamePath, ResolveActiveBin(gamePath));
		}

		// Takes the bin whose executable has the highest game version; on a tie the higher bin number wins.
		// Bins whose version is above MaxGameVersion are skipped and only mentioned in the log.
		private static string BinFromExecutables(string gamePath)
		{
			try
			{
				string bin = Path.Combine(gamePath, "bin");
				if (!Directory.Exists(bin))
				{
					return null;
				}

				// A null cap (MaxGameVersion unset or not parseable) lets every version through.
				Version cap = ParseVersion(MaxGameVersion);
				string best = null;
				Version bestVersion = null;
				long bestNumber = -1;
				List<string> ahead = new List<string>();

				foreach (string sub in Directory.GetDirectories(bin))
				{
					string name = Path.GetFileName(sub);
					long number;
					// Only numerically named bin folders count; their number breaks ties.
					if (!long.TryParse(name, out number))
					{
						continue;
					}
					string exe = Path.Combine(sub, "bin64", Brand.GameClientExe);
					if (!File.Exists(exe))
					{
						continue;
					}
					Version version = ParseVersion(GameVersionOf(exe));
					if (version == null)
					{
						continue;
					}

					if (cap != null && version > cap)
					{
						ahead.Add(name + " (" + version + ")");
						continue;
					}

					if (bestVersion == null || version > bestVersion || (version == bestVersion && number > bestNumber))
					{
						best = name;
						bestVersion = version;
						bestNumber = number;
					}
				}

				if (best == null)
				{
					return null;
				}
				Logger.Stage("CLIENT", Describe(gamePath) + ": bin " + best + " runs game version " + bestVersion +
					(ahead.Count > 0 ? "; past " + string.Join(", ", ahead) + " which the catalog does not cover yet" : string.Empty));
				return best;
			}
			catch (Exception e)
			{
				Logger.Warn("Cannot read the bin executables of " + gamePath + ": " + e.Message);
				return null;
			}
		}

		// ProductVersion is "A.B.C.D,N" - the last number is how many parts of the file are used, not part of the version
		private static string GameVersionOf(string exe)
		{
			try
			{
				string product = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
				if (string.IsNullOrWhiteSpace(product))
				{
					return null;
				}
				string[] parts = product.Replace(',', '.').Split('.');
				if (parts.Length < 4)
				{
					return null;
				}
				return string.Join(".", parts, 0, parts.Length - 1).Replace(" ", string.Empty);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Version.TryParse needs two to four numeric parts, so "1" or "1.2.3.4.5" give null.
		/// </summary>
		private static Version ParseVersion(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			Version version;
			return Version.TryParse(text.Trim(), out version) ? version : null;
		}

		/// <summary>
		/// Bin number and game version that the catalog covers; null or blank turns off the
		/// matching cap.
		/// </summary>
		public static string MaxGameBin { get; set; }
		public static string MaxGameVersion { get; set; }

		/// <summary>
		/// Used only for log text: the client folder's own name, or the whole path if that fails.
		/// </summary>
		private static string Describe(string gamePath)
		{
			try
			{
				return Path.GetFileName(gamePath.TrimEnd('\\', '/'));
			}
			catch
			{
				return gamePath;
			}
		}

		// A bin above MaxGameBin is replaced by MaxGameBin when that build is installed,
		// unless it is the bin the account last played on.
		private static string CapToCatalog(string gamePath, string bin)
		{
			// Example: bin "9000" with MaxGameBin "8900" becomes "8900" when bin 8900 has an
			// executable and 9000 is not the last-played bin. Non-numeric values, a bin at or
			// below the cap, or a missing bin 8900 keep "9000".
			string cap = MaxGameBin;
			if (bin == null || string.IsNullOrWhiteSpace(cap))
			{
				return bin;
			}
			if (bin == PlayedBin(gamePath))
			{
				return bin;
			}

			long number, limit;
			if (!long.TryParse(bin, out number) || !long.TryParse(cap.Trim(), out limit) || number <= limit)
			{
				return bin;
			}
			if (!BinExists(gamePath, cap.Trim()))
			{
				Logger.Warn(Describe(gamePath) + ": bin " + bin + " is above the catalog's " + cap.Trim() +
					", but that build is not installed - keeping " + bin);
				return bin;
			}

			Logger.Stage("CLIENT", Describe(gamePath) + ": bin " + bin + " looks like a pre-upload; the catalog covers " + cap.Trim() + ", using that");
			return cap.Trim();
		}

		// The bin the account last played on, from last_server_version in preferences.xml
		private static string PlayedBin(string gamePath)
		{
			try
			{
				string prefs = Path.Combine(gamePath, "preferences.xml");
				if (!File.Exists(prefs))
				{
					return null;
				}
				Match m = Regex.Match(File.ReadAllText(prefs), @"<last_server_version>\s*([^<]+?)\s*</last_server_version>", RegexOptions.IgnoreCase);
				// last_server_version separates its build number with commas, so "1,2,3,4,5678"
				// gives "5678". The bin is returned only if that folder holds an executable.
				string tail = LastNumericSegment(m.Success ? m.Groups[1].Value : null, ',');
				return tail != null && BinExists(gamePath, tail) ? tail : null;
			}
			catch (Exception e)
			{
				Logger.Warn("Cannot read the played bin from preferences.xml: " + e.Message);
				return null;
			}
		}

		private static string ResolveActiveBin(string gamePath)
		{
			// What this account last played on comes first
			string played = PlayedBin(gamePath);
			if (played != null)
			{
				Logger.Stage("CLIENT", Describe(gamePath) + ": bin " + played + " is what this account last played with");
				return played;
			}

			// game_info.xml can be aimed at a folder that is still downloading, so it is a fallback only
			try
			{
				string gameInfo = Path.Combine(gamePath, "game_info.xml");
				if (File.Exists(gameInfo))
				{
					// Reads the installed attribute of the version element named "client"; its
					// last dot part is the bin number.
					string installed = XDocument.Load(gameInfo).Descendants("version")
						.FirstOrDefault(v => (string)v.Attribute("name") == "client")?.Attribute("installed")?.Value;
					string tail = LastNumericSegment(installed, '.');
					if (tail != null && BinExists(gamePath, tail))
					{
						return tail;
					}
				}
			}
			catch (Exception e)
			{
				Logger.Warn("Cannot read the active bin from game_info.xml: " + e.Message);
			}

			// The last fallback is the highest numbered bin that has an executable, or null if
			// there is none.
			string newest = NewestBin(gamePath);
			if (newest != null)
			{
				Logger.Warn(Describe(gamePath) + ": falling back to the newest bin folder " + newest +
					" - during a pre-upload that can be a build the game does not load yet");
			}
			return newest;
		}

		// The version strings end in a build number that is separated by ',' in one place and '.' in another
		private static string LastNumericSegment(string value, char separator)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}
			// The last part must be at least four digits, so "1.2.3" gives null and "1.2.3.4567"
			// gives "4567".
			string[] parts = value.Trim().Split(separator);
			string tail = parts[parts.Length - 1].Trim();
			return Regex.IsMatch(tail, @"^\d{4,}$") ? tail : null;
		}

		/// <summary>
		/// A bin counts as installed only when bin\&lt;bin&gt;\bin64 holds the brand executable; an
		/// empty folder does not.
		/// </summary>
		private static bool BinExists(string gamePath, string bin)
		{
			try
			{
				string dir = Path.Combine(gamePath, "bin", bin);
				if (!Directory.Exists(dir))
				{
					return false;
				}
				return File.Exists(Path.Combine(dir, "bin64", Brand.GameClientExe));
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Compares folder names as numbers, so "1000" beats "999", which an ordinal string
		/// comparison would reverse.
		/// </summary>
		private static string NewestBin(string gamePath)
		{
			try
			{
				string bin = Path.Combine(gamePath, "bin");
				if (!Directory.Exists(bin))
				{
					return null;
				}
				string newest = null;
				long newestNumber = -1;
				foreach (string sub in Directory.GetDirectories(bin))
				{
					string name = Path.GetFileName(sub);
					long number;
					if (long.TryParse(name, out number) && number > newestNumber && BinExists(gamePath, name))
					{
						newestNumber = number;
						newest = name;
					}
				}
				return newest;
			}
			catch
			{
				return null;
			}
		}

		public static string ReadClientVersion(string gamePath)
		{
			try
			{
				string fromExe = ClientVersionFromExe(gamePath);
				if (!string.IsNullOrEmpty(fromExe) && fromExe != "?")
				{
					return fromExe;
				}

				string gameInfo = Path.Combine(gamePath, "game_info.xml");
				if (!File.Exists(gameInfo))
				{
					return WithoutGameInfo(gamePath);
				}
				XDocument document = XDocument.Load(gameInfo);
				string installed = document.Descendants("version")
					.FirstOrDefault(v => (string)v.Attribute("name") == "client")?.Attribute("installed")?.Value;
				if (string.IsNullOrWhiteSpace(installed))
				{
					return WithoutGameInfo(gamePath);
				}
				string[] parts = installed.Split('.');
				return parts.Length >= 5 ? string.Join(".", parts, 0, 4) : installed.Trim();
			}
			catch
			{
				return "?";
			}
		}

		/// <summary>
		/// Calls ClientVersionFromExe again; if that is still "?", the version from preferences.xml
		/// is used.
		/// </summary>
		private static string WithoutGameInfo(string gamePath)
		{
			string fromExe = ClientVersionFromExe(gamePath);
			return fromExe != "?" ? fromExe : ClientVersionFromPreferences(gamePath);
		}

		private static string ClientVersionFromExe(string gamePath)
		{
			try
			{
				// ReadActiveBin may log, so each version read writes bin selection lines to the
				// log again.
				string bin = ReadActiveBin(gamePath);
				string exe = bin != null
					? Path.Combine(gamePath, "bin", bin, "bin64", Brand.GameClientExe)
					: FindGameExe(gamePath);
				if (exe == null || !File.Exists(exe))
				{
					return "?";
				}

				string product = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
				if (string.IsNullOrWhiteSpace(product))
				{
					return "?";
				}

				// ProductVersion is "A.B.C.D,N" - the last number is the count of used parts, not part of the version
				string[] parts = product.Replace(',', '.').Split('.');
				if (parts.Length < 4)
				{
					return "?";
				}
				string version = string.Join(".", parts, 0, parts.Length - 1).Replace(" ", string.Empty);
				// Only dot-joined digits are accepted, so a product string that has text in it
				// gives "?".
				return Regex.IsMatch(version, @"^\d+(\.\d+)+$") ? version : "?";
			}
			catch
			{
				return "?";
			}
		}

		private static string ClientVersionFromPreferences(string gamePath)
		{
			try
			{
				string prefs = Path.Combine(gamePath, "preferences.xml");
				if (!File.Exists(prefs))
				{
					return "?";
				}
				Match m = Regex.Match(File.ReadAllText(prefs), @"<last_server_version>\s*([^<]+?)\s*</last_server_version>", RegexOptions.IgnoreCase);
				if (!m.Success)
				{
					return "?";
				}
				string[] parts = m.Groups[1].Value.Split(',');
				if (parts.Length < 4)
				{
					return "?";
				}
				string version = string.Join(".", parts, 0, parts.Length - 1).Replace(" ", string.Empty);
				return Regex.IsMatch(version, @"^\d+(\.\d+)+$") ? version : "?";
			}
			catch
			{
				return "?";
			}
		}

		private static IEnumerable<DetectedClient> DetectWgcPreferences()
		{
			// Game Center keeps its install list in preferences.xml:
			// each item has a <working_dir> pointing to the game folder.
			List<DetectedClient> found = new List<DetectedClient>();
			try
			{
				string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				// Two Game Center install roots are read; the Source tag records which one listed
				// the client.
				var homes = new[]
				{
					new { File = Path.Combine(programData, "Wargaming.net", "GameCenter", "preferences.xml"), Source = "WGC" },
					new { File = Path.Combine(programData, "360 Wargaming", "GameCenter", "preferences.xml"), Source = "WGC360" }
				};
				foreach (var home in homes.Where(h => File.Exists(h.File)))
				{
					int count = 0;
					// A working_dir that does not pass NormalizePath is left out and not counted
					// in the logged total.
					foreach (XElement element in XDocument.Load(home.File).Descendants("working_dir"))
					{
						string workingDir = (element.Value ?? string.Empty).Trim();
						if (workingDir.Length == 0)
						{
							continue;
						}
						DetectedClient client = Build(workingDir, home.Source);
						if (client != null)
						{
							found.Add(client);
							count++;
						}
					}
					Logger.Stage("CLIENT", home.Source + " preferences.xml: " + count + " WoWs client(s)");
				}
			}
			catch (Exception e)
			{
				Logger.Error("Game Center preferences detection failed", e);
			}
			return found;
		}

		private static IEnumerable<DetectedClient> DetectEpic()
		{
			// Epic Games Launcher keeps an item manifest per installed game;
			// each manifest holds "InstallLocation".
			List<DetectedClient> found = new List<DetectedClient>();
			try
			{
				string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				string manifestsDir = Path.Combine(programData, "Epic", "EpicGamesLauncher", "Data", "Manifests");
				if (!Directory.Exists(manifestsDir))
				{
					return found;
				}

				foreach (string item in Directory.GetFiles(manifestsDir, "*.item"))
				{
					try
					{
						// InstallLocation is taken with a regex, not a JSON parser, so escaped
						// backslashes are undone by hand: "C:\\Games\\X" becomes "C:\Games\X".
						Match m = Regex.Match(File.ReadAllText(item), @"""InstallLocation""\s*:\s*""([^""]+)""");
						if (!m.Success)
						{
							continue;
						}
						DetectedClient client = Build(m.Groups[1].Value.Replace(@"\\", "\\"), "Epic");
						if (client != null)
						{
							found.Add(client);
						}
					}
					catch
					{
						// ignore damaged manifests
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error("Epic detection failed", e);
			}
			return found;
		}

		private static IEnumerable<DetectedClient> DetectWgc()
		{
			List<DetectedClient> found = new List<DetectedClient>();
			try
			{
				string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				// The Lesta entry is listed but has Enabled false, so the Where filter below skips
				// it.
				var homes = new[]
				{
					new { Root = Path.Combine(programData, "Wargaming.net", "GameCenter", "apps"), Source = "WGC", Enabled = true },
					new { Root = Path.Combine(programData, "360 Wargaming", "GameCenter", "apps"), Source = "WGC360", Enabled = true },
					new { Root = Path.Combine(programData, "Lesta", "GameCenter", "apps"), Source = "LGC", Enabled = false }
				};
				foreach (var home in homes.Where(h => h.Enabled && Directory.Exists(h.Root)))
				{
					// Only region folders starting with "wows." are read, and every file in them
					// is taken to hold one client path as its whole text.
					foreach (string regionDir in Directory.GetDirectories(home.Root).Where(d => Path.GetFileName(d).StartsWith("wows.", StringComparison.OrdinalIgnoreCase)))
					{
						foreach (string txt in Directory.GetFiles(regionDir))
						{
							try
							{
								string path = File.ReadAllText(txt).Trim();
								if (!string.IsNullOrEmpty(path))
								{
									// Build can return null here; the Where at the end removes
									// those entries.
									found.Add(Build(path, home.Source));
								}
							}
							catch
							{
								// ignore unreadable files
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error("WGC detection failed", e);
			}
			return found.Where(c => c != null);
		}

		private static IEnumerable<DetectedClient> DetectUninstallRegistry()
		{
			List<DetectedClient> found = new List<DetectedClient>();
			try
			{
				// Both the native and the WOW6432Node uninstall keys are read, so 64-bit and
				// 32-bit installers are both found.
				string[] roots =
				{
					@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
					@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
				};

				foreach (string root in roots)
				{
					using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(root))
					{
						if (uninstall == null)
						{
							continue;
						}

						foreach (string subKeyName in uninstall.GetSubKeyNames())
						{
							try
							{
								using (RegistryKey subKey = uninstall.OpenSubKey(subKeyName))
								{
									string name = subKey?.GetValue("DisplayName") as string;
									// Entries are kept only when DisplayName contains the game's
									// title, ignoring case, and InstallLocation is not blank.
									if (name == null || name.IndexOf("World of Warships", StringComparison.OrdinalIgnoreCase) < 0)
									{
										continue;
									}

									string location = subKey.GetValue("InstallLocation") as string;
									if (!string.IsNullOrWhiteSpace(location))
									{
										found.Add(Build(location, "Registry"));
									}
								}
							}
							catch
							{
								// ignore unreadable uninstall entries
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error("Uninstall registry detection failed", e);
			}
			return found.Where(c => c != null);
		}

		private static IEnumerable<DetectedClient> DetectSteam()
		{
			List<DetectedClient> found = new List<DetectedClient>();
			if (string.IsNullOrEmpty(Brand.SteamAppId))
			{
				return found; // brand has no Steam build
			}
			try
			{
				// SteamPath is stored with forward slashes, so they are turned into backslashes
				// before paths are built from it.
				string steamRoot = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath") as string;

				// Under Wine a Linux Steam install sits under the Z: drive and is not in the registry,
				// so its usual locations are looked up as well.
				List<string> steamRoots = new List<string>();
				if (!string.IsNullOrEmpty(steamRoot))
				{
					steamRoots.Add(steamRoot.Replace('/', '\\'));
				}
				steamRoots.AddRange(LinuxSteamRoots());

				// ToList iterates a copy because library paths are appended to steamRoots inside
				// the loop; enumerating the list itself would throw on the first Add.
				foreach (string root in steamRoots.ToList())
				{
					string libFolders = Path.Combine(root, "steamapps", "libraryfolders.vdf");
					if (File.Exists(libFolders))
					{
						// A Linux library path is mapped to the Z: drive Wine shows it under
						foreach (Match m in Regex.Matches(File.ReadAllText(libFolders), "\"path\"\\s+\"([^\"]+)\""))
						{
							steamRoots.Add(WinePath(m.Groups[1].Value.Replace(@"\\", "\\")));
						}
					}
				}

				if (steamRoots.Count == 0)
				{
					return found;
				}

				// The Steam roots and the library paths are handled alike; Distinct drops the
				// library entry that repeats a root.
				foreach (string lib in steamRoots.Distinct(StringComparer.OrdinalIgnoreCase))
				{
					// Each library is checked for the brand's app manifest, and installdir names
					// the folder under steamapps\common.
					string manifest = Path.Combine(lib, "steamapps", $"appmanifest_{Brand.SteamAppId}.acf");
					if (!File.Exists(manifest))
					{
						continue;
					}
					Match m = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"");
					if (!m.Success)
					{
						continue;
					}
					string root = Path.Combine(lib, "steamapps", "common", m.Groups[1].Value);
					// The client can sit in the install folder itself or one level below it; check both.
					List<string> candidates = new List<string> { root };
					if (Directory.Exists(root))
					{
						candidates.AddRange(Directory.GetDirectories(root));
					}
					foreach (string candidate in candidates)
					{
						DetectedClient client = Build(candidate, "Steam");
						if (client != null)
						{
							found.Add(client);
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error("Steam detection failed", e);
			}
			return found.Where(c => c != null);
		}

		private static string WinePath(string path)
		{
			if (string.IsNullOrEmpty(path) || !path.StartsWith("/"))
			{
				return path;
			}
			return "Z:" + path.Replace('/', '\\');
		}

		private static IEnumerable<string> LinuxSteamRoots()
		{
			List<string> roots = new List<string>();
			// Outside Wine no Linux paths are probed, so Windows systems get an empty list.
			if (!EnvironmentInfo.IsWine)
			{
				return roots;
			}

			try
			{
				// Every home the Wine prefix exposes is tried, not a guessed user name
				List<string> homes = new List<string>();
				foreach (string drive in new[] { @"Z:\home", @"Z:\root" })
				{
					if (Directory.Exists(drive))
					{
						// Z:\root is itself a home, while every folder under Z:\home is one.
						if (drive.EndsWith(@"\root"))
						{
							homes.Add(drive);
						}
						else
						{
							homes.AddRange(Directory.GetDirectories(drive));
						}
					}
				}

				string[] layouts =
				{
					Path.Combine(".steam", "steam"),
					Path.Combine(".steam", "root"),
					Path.Combine(".local", "share", "Steam"),
					Path.Combine(".var", "app", "com.valvesoftware.Steam", "data", "Steam")
				};

				foreach (string home in homes)
				{
					foreach (string layout in layouts)
					{
						string candidate = Path.Combine(home, layout);
						// A layout counts as a Steam root only when it has a steamapps folder.
						if (Directory.Exists(Path.Combine(candidate, "steamapps")))
						{
							roots.Add(candidate);
						}
					}
				}

				if (roots.Count > 0)
				{
					Logger.Info("Linux Steam roots visible through Wine: " + string.Join(", ", roots));
				}
			}
			catch (Exception e)
			{
				Logger.Warn("Cannot look for a Linux Steam install: " + e.Message);
			}
			return roots;
		}

		/// <summary>
		/// Reads the version, display version and region for each detected folder, so every Build
		/// call does file reads and an account query. Unrecognised folders give null, which every
		/// detector drops.
		/// </summary>
		private static DetectedClient Build(string path, string source)
		{
			string normalized = NormalizePath(path);
			if (normalized == null)
			{
				return null;
			}

			return new DetectedClient
			{
				Path = normalized,
				Version = ModsVersion(normalized),
				DisplayVersion = DisplayVersion(normalized),
				Region = ReadRegion(normalized),
				Source = source
			};
		}
	}
}
