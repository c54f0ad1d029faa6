/*
 * Unpacks 7z archives through the native 7-Zip decoder library, which is found and loaded once per
 * process. Probe looks for the library, loads it and binds its CreateObject export to a delegate;
 * the static fields keep either that delegate or a reason for failure. Open uses the delegate to
 * create an archive handler, wraps the file in a seekable COM stream and opens it. ReadEntries
 * reads each item's properties through PropVariant. Extract sends all wanted indices in one native
 * call, with an ExtractCallback that asks the caller for an output stream per entry, counts bytes
 * for progress and holds the first error to rethrow. Dispose closes the handler, releases the COM
 * object and closes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Services.Archives
{
    /// <summary>
    /// Reads and extracts .7z archives through the native 7-Zip decoder (7zxa.dll).
    /// 
    /// Any failure to load it leaves IsAvailable false, UnavailableReason says why,
    /// and Open throws.
    /// </summary>
    internal sealed class SevenZipArchive : IDisposable
    {
        private const string LibraryName = "7zxa.dll";

        /// <summary>
        /// Shared by all instances. _probed is set before the load is attempted, so a failed probe
        /// is never retried and UnavailableReason stays the same for the rest of the process.
        /// </summary>
        private static IntPtr _library;
        private static SevenZipInterop.CreateObjectDelegate _createObject;
        private static bool _probed;
        private static string _unavailableReason;

        /// <summary>
        /// Runs the probe lazily. It is true only when CreateObject was bound to a delegate.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                Probe();
                return _createObject != null;
            }
        }

        public static string UnavailableReason
        {
            get
            {
                Probe();
                return _unavailableReason;
            }
        }

        /// <summary>
        /// Each failing step sets _unavailableReason and returns early, leaving _createObject null,
        /// so IsAvailable reports false.
        /// </summary>
        private static void Probe()
        {
            if (_probed)
                return;

            _probed = true;
            try
            {
                string path = FindLibrary();
                if (path == null)
                {
                    // In a 64-bit process, IntPtr.Size is 8 and the message names 7z\x64.
                    _unavailableReason =
                        $"{LibraryName} not found (looked in 7z\\{(IntPtr.Size == 8 ? "x64" : "x86")}" +
                        " next to the assembly and next to the exe)";
                    return;
                }

                _library = SevenZipInterop.LoadLibrary(path);
                if (_library == IntPtr.Zero)
                {
                    // The LoadLibrary import sets SetLastError, so the Win32 error code read here
                    // comes from that call.
                    _unavailableReason = $"LoadLibrary failed for {path} (error {Marshal.GetLastWin32Error()})" + WineNote();
                    return;
                }

                IntPtr address = SevenZipInterop.GetProcAddress(_library, "CreateObject");
                if (address == IntPtr.Zero)
                {
                    _unavailableReason = "CreateObject missing from " + LibraryName + WineNote();
                    return;
                }

                // The export is called through a stdcall delegate that matches
                // SevenZipInterop.CreateObjectDelegate.
                _createObject = (SevenZipInterop.CreateObjectDelegate)
                    Marshal.GetDelegateForFunctionPointer(address, typeof(SevenZipInterop.CreateObjectDelegate));
            }
            catch (Exception error)
            {
                _unavailableReason = error.Message + WineNote();
                // If marshalling the delegate throws, the delegate stays null, so IsAvailable is
                // false.
                _createObject = null;
            }
        }

        /// <summary>
        /// Adds a note when running under Wine. Best effort, adds nothing when it cannot tell.
        /// </summary>
        private static string WineNote()
        {
            // Any exception while querying EnvironmentInfo gives an empty note, so building an
            // error message never fails because of this helper.
            try
            {
                if (!EnvironmentInfo.IsWine)
                    return string.Empty;

                string version = EnvironmentInfo.WineVersion;
                string host = EnvironmentInfo.WineHost;
                return " - running under Wine" + (string.IsNullOrEmpty(version) ? "" : " " + version) +
                    (string.IsNullOrEmpty(host) ? "" : " on " + host) + ", unpacking falls back to the slow managed path";
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries the assembly's folder first, then the AppDomain base directory. In each folder,
        /// 7z\&lt;arch&gt;\7zxa.dll is tried before 7zxa.dll at the root, and the first file that
        /// exists is used.
        /// </summary>
        private static string FindLibrary()
        {
            var roots = new List<string>();
            try
            {
                // Assembly.Location can be empty, and reading it can throw, so the base directory
                // is always added afterwards as a second root.
                string location = typeof(SevenZipArchive).Assembly.Location;
                if (!string.IsNullOrEmpty(location))
                    roots.Add(Path.GetDirectoryName(location));
            }
            catch
            {
                // The exe folder is still searched.
            }

            roots.Add(AppDomain.CurrentDomain.BaseDirectory);

            // The library must match the process bitness, because a 32-bit process cannot load a
            // 64-bit DLL.
            string architecture = IntPtr.Size == 8 ? "x64" : "x86";
            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root))
                    continue;

                string[] candidates =
                {
                    Path.Combine(root, "7z", architecture, LibraryName),
                    Path.Combine(root, LibraryName)
                };
                foreach (string candidate in candidates)
                {
                    if (File.Exists(candidate))
                        return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Each instance owns its handler and its file stream until Dispose.
        /// </summary>
        private readonly SevenZipInterop.IInArchive _archive;
        private readonly InStreamWrapper _stream;
        private bool _disposed;

        private SevenZipArchive(SevenZipInterop.IInArchive archive, InStreamWrapper stream)
        {
            _archive = archive;
            _stream = stream;
        }

        /// <summary>
        /// Throws InvalidOperationException when the decoder is missing, and InvalidDataException
        /// when the handler cannot be created or the file will not open.
        /// </summary>
        public static SevenZipArchive Open(string path)
        {
            if (!IsAvailable)
                throw new InvalidOperationException("7z decoder unavailable: " + UnavailableReason);

            // The GUIDs are copied to locals because static readonly fields cannot be passed by
            // ref.
            var format = SevenZipInterop.SevenZipFormat;
            var iid = SevenZipInterop.IID_IInArchive;
            object created;
            // A non-zero code is formatted as eight hex digits; for example, -1 prints as
            // 0xFFFFFFFF. The "is" check also rejects an object that does not support IInArchive.
            int result = _createObject(ref format, ref iid, out created);
            if (result != 0 || !(created is SevenZipInterop.IInArchive archive))
                throw new InvalidDataException("7z handler could not be created (0x" + result.ToString("X8") + ")");

            InStreamWrapper stream = null;
            try
            {
                stream = new InStreamWrapper(File.OpenRead(path));
                // 1 << 15 is 32768, passed by ref to Open as maxCheckStartPosition.
                ulong maxCheckStart = 1 << 15;
                int openResult = archive.Open(stream, ref maxCheckStart, new OpenCallback());
                if (openResult != 0)
                    throw new InvalidDataException("Not a readable 7z archive: " + Path.GetFileName(path) + " (0x" + openResult.ToString("X8") + ")");

                return new SevenZipArchive(archive, stream);
            }
            catch
            {
                stream?.Dispose();
                Marshal.ReleaseComObject(archive);
                throw;
            }
        }

        /// <summary>
        /// Each item's property is read and freed in turn. A property of an unexpected type becomes
        /// null for Path, 0 for Size and false for IsDirectory.
        /// </summary>
        public List<Entry> ReadEntries()
        {
            uint count = _archive.GetNumberOfItems();
            var entries = new List<Entry>((int)count);
            for (uint index = 0; index < count; index++)
            {
                entries.Add(new Entry
                {
                    Index = index,
                    Path = GetString(index, SevenZipInterop.ItemPropId.Path),
                    Size = (long)GetUInt64(index, SevenZipInterop.ItemPropId.Size),
                    IsDirectory = GetBool(index, SevenZipInterop.ItemPropId.IsDirectory)
                });
            }

            return entries;
        }

        /// <summary>
        /// Extracts the given entries, asking `openTarget` for each destination stream.
        /// Returning null skips the entry.
        /// 
        /// All entries go through a single native extract call.
        /// </summary>
        public void Extract(IEnumerable<Entry> entries, Func<Entry, Stream> openTarget,
            Action<long, long> onProgress = null, Func<bool> cancelled = null)
        {
            // The sequence is enumerated once. An empty request returns before any native call is
            // made.
            var wanted = new List<Entry>(entries);
            if (wanted.Count == 0)
                return;

            // total, the sum of Size over the wanted entries, is the denominator for progress. For
            // entries of 100 and 50 bytes it is 150, and onProgress receives running byte counts
            // up to 150.
            var indices = new uint[wanted.Count];
            var byIndex = new Dictionary<uint, Entry>(wanted.Count);
            long total = 0;
            for (int i = 0; i < wanted.Count; i++)
            {
                indices[i] = wanted[i].Index;
                // Lets the callback map a native index back to its Entry.
                byIndex[wanted[i].Index] = wanted[i];
                total += wanted[i].Size;
            }

            using (var callback = new ExtractCallback(byIndex, openTarget, onProgress, cancelled, total))
            {
                // testMode 0 asks for real extraction rather than an integrity test.
                int result = _archive.Extract(indices, (uint)indices.Length, 0, callback);
                // An exception kept by the callback, such as OperationCanceledException, replaces
                // the generic result-code error.
                callback.ThrowIfFailed();

                // A failure kept by the callback is rethrown above before the result code.
                if (result != 0)
                    throw new InvalidDataException("7z extraction failed (0x" + result.ToString("X8") + ")");
            }
        }

        /// <summary>
        /// The BSTR is freed in the finally block, even if converting it throws. GetUInt64 and
        /// GetBool follow the same pattern.
        /// </summary>
        private string GetString(uint index, SevenZipInterop.ItemPropId id)
        {
            var value = new SevenZipInterop.PropVariant();
            _archive.GetProperty(index, id, ref value);
            try
            {
                return value.AsString();
            }
            finally
            {
                value.Clear();
            }
        }

        private ulong GetUInt64(uint index, SevenZipInterop.ItemPropId id)
        {
            var value = new SevenZipInterop.PropVariant();
            _archive.GetProperty(index, id, ref value);
            try
            {
                return value.AsUInt64();
            }
            finally
            {
                value.Clear();
            }
        }

        private bool GetBool(uint index, SevenZipInterop.ItemPropId id)
        {
            var value = new SevenZipInterop.PropVariant();
            _archive.GetProperty(index, id, ref value);
            try
            {
                return value.AsBool();
            }
            finally
            {
                value.Clear();
            }
        }

        /// <summary>
        /// Safe to call twice. Close errors are swallowed, so the COM release and the closing of
        /// the file stream always run.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            try
            {
                _archive.Close();
            }
            catch
            {
                // A failed close on a handler we are discarding costs nothing.
            }

            Marshal.ReleaseComObject(_archive);
            _stream.Dispose();
        }

        /// <summary>
        /// Index is the handler's item number; Extract passes it back to the native code unchanged.
        /// </summary>
        internal sealed class Entry
        {
            public uint Index;
            public string Path;
            public long Size;
            public bool IsDirectory;
        }

        /// <summary>Open progress is not reported.</summary>
        private sealed class OpenCallback : SevenZipInterop.IArchiveOpenCallback
        {
            public void SetTotal(IntPtr files, IntPtr bytes)
            {
            }

            public void SetCompleted(IntPtr files, IntPtr bytes)
            {
            }
        }

        /// <summary>
        /// Gives the native decoder a seekable view of a .NET stream. Both methods return 0 for
        /// success and write through the out pointers only when these are non-null.
        /// </summary>
        private sealed class InStreamWrapper : SevenZipInterop.IInStream, IDisposable
        {
            private readonly Stream _source;

            public InStreamWrapper(Stream source)
            {
                _source = source;
            }

            /// <summary>
            /// A read of 0 bytes at the end of the file is reported through processedSize.
            /// </summary>
            public int Read(byte[] data, uint size, IntPtr processedSize)
            {
                int read = _source.Read(data, 0, (int)size);

                if (processedSize != IntPtr.Zero)
                    Marshal.WriteInt32(processedSize, read);
                return 0;
            }

            public int Seek(long offset, uint seekOrigin, IntPtr newPosition)
            {
                // The native origin values are cast directly to SeekOrigin, which uses 0, 1 and 2
                // for Begin, Current and End.
                long position = _source.Seek(offset, (SeekOrigin)seekOrigin);
                if (newPosition != IntPtr.Zero)
                    Marshal.WriteInt64(newPosition, position);
                return 0;
            }

            public void Dispose()
            {
                _source.Dispose();
            }
        }

        /// <summary>
        /// Takes ownership of the stream from openTarget: Dispose closes it. Each chunk is written
        /// whole, and its size goes to the progress action before processedSize is set.
        /// </summary>
        private sealed class OutStreamWrapper : SevenZipInterop.ISequentialOutStream, IDisposable
        {
            private readonly Stream _target;
            private readonly Action<int> _written;

            public OutStreamWrapper(Stream target, Action<int> written)
            {
                _target = target;
                _written = written;
            }

            public int Write(byte[] data, uint size, IntPtr processedSize)
            {
                _target.Write(data, 0, (int)size);
                _written?.Invoke((int)size);
                if (processedSize != IntPtr.Zero)
                    Marshal.WriteInt32(processedSize, (int)size);
                return 0;
            }

            public void Dispose()
            {
                _target.Dispose();
            }
        }

        /// <summary>
        /// The first failure inside a callback is kept here and rethrown once the
        /// native call has returned.
        /// </summary>
        private sealed class ExtractCallback : SevenZipInterop.IArchiveExtractCallback, IDisposable
        {
            /// <summary>
            /// _current is the stream of the entry being written; CloseCurrent clears it between
            /// entries. _done counts bytes across all entries.
            /// </summary>
            private readonly Dictionary<uint, Entry> _entries;
            private readonly Func<Entry, Stream> _openTarget;
            private readonly Action<long, long> _onProgress;
            private readonly Func<bool> _cancelled;
            private readonly long _total;

            private OutStreamWrapper _current;
            private Entry _currentEntry;
            private long _done;
            private Exception _failure;

            public ExtractCallback(Dictionary<uint, Entry> entries, Func<Entry, Stream> openTarget,
                Action<long, long> onProgress, Func<bool> cancelled, long total)
            {
                _entries = entries;
                _openTarget = openTarget;
                _onProgress = onProgress;
                _cancelled = cancelled;
                _total = total;
            }

            public void SetTotal(ulong total)
            {
            }

            public void SetCompleted(ref ulong completeValue)
            {
            }

            /// <summary>
            /// Returning a non-zero code makes the native Extract stop. After the first failure
            /// every later request gets -1. Cancellation is checked only here, once per entry,
            /// never in the middle of an entry.
            /// </summary>
            public int GetStream(uint index, out SevenZipInterop.ISequentialOutStream outStream,
                SevenZipInterop.AskMode askExtractMode)
            {
                outStream = null;
                try
                {
                    // Closes any stream still open from the previous entry before a new one is
                    // handed out.
                    CloseCurrent();

                    if (_failure != null)
                        return -1;

                    if (_cancelled != null && _cancelled())
                    {
                        _failure = new OperationCanceledException();
                        return -1;
                    }

                    // Only extraction requests get a stream.
                    if (askExtractMode != SevenZipInterop.AskMode.Extract)
                        return 0;

                    // Items that were not requested, directories, and entries for which openTarget
                    // returns null all get a null stream and a success code, so nothing is written
                    // for them.
                    if (!_entries.TryGetValue(index, out Entry entry) || entry.IsDirectory)
                        return 0;

                    Stream target = _openTarget(entry);
                    if (target == null)
                        return 0;

                    // Kept so that a decode error reported later can name the entry's path.
                    _currentEntry = entry;
                    // Each write adds to the running total: chunks of 40 and 60 bytes report (40,
                    // total) and then (100, total).
                    _current = new OutStreamWrapper(target, count =>
                    {
                        _done += count;
                        _onProgress?.Invoke(_done, _total);
                    });
                    outStream = _current;
                    return 0;
                }
                catch (Exception error)
                {
                    _failure = error;
                    return -1;
                }
            }

            public void PrepareOperation(SevenZipInterop.AskMode askExtractMode)
            {
            }

            /// <summary>
            /// Closing here flushes the entry's file before the next one starts. A non-Ok result is
            /// recorded only when no earlier failure exists, so the first cause wins.
            /// </summary>
            public void SetOperationResult(SevenZipInterop.OperationResult result)
            {
                CloseCurrent();

                if (result != SevenZipInterop.OperationResult.Ok && _failure == null)
                {
                    _failure = new InvalidDataException(
                        "7z entry could not be decoded (" + result + ")" +
                        (_currentEntry?.Path == null ? "" : ": " + _currentEntry.Path));
                }
            }

            /// <summary>
            /// _current is cleared before Dispose, so a Dispose that throws is not tried again. Its
            /// exception is kept only if nothing failed earlier.
            /// </summary>
            private void CloseCurrent()
            {
                if (_current == null)
                    return;

                var current = _current;
                _current = null;
                try
                {
                    current.Dispose();
                }
                catch (Exception error)
                {
                    if (_failure == null)
                        _failure = error;
                }
            }

            public void ThrowIfFailed()
            {
                if (_failure != null)
                    throw _failure;
            }

            /// <summary>
            /// Closes a stream left open if the native call returned in the middle of an entry.
            /// </summary>
            public void Dispose()
            {
                CloseCurrent();
            }
        }
    }
}
