/*
 * Declares the native surface used by SevenZipArchive: kernel32 imports to load the decoder and
 * find its export, the class and interface GUIDs, the CreateObject delegate, and the COM
 * interfaces the decoder calls or exposes. The interfaces are IUnknown-based, so their methods map
 * to vtable slots in declaration order, and reordering or removing a method would shift every
 * later slot. Methods marked PreserveSig return the raw HRESULT to the caller. The others turn a
 * failing HRESULT into a COMException. PropVariant mirrors the property variant layout and
 * converts its value into .NET types.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Calvomex.ModManager.Services.Archives
{
    /// <summary>
    /// P/Invoke and COM surface of 7zxa.dll, the 7-Zip decoder library.
    /// 
    /// The GUIDs and vtable shapes below are the 7-Zip COM interfaces.
    /// </summary>
    internal static class SevenZipInterop
    {
        /// <summary>
        /// CharSet.Unicode makes the call bind to LoadLibraryW, so paths with non-ASCII characters
        /// reach it unchanged.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// GetProcAddress exists only with an ANSI export name; ThrowOnUnmappableChar rejects names
        /// that cannot be converted.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string procName);

        // {23170F69-40C1-278A-1000-000110070000} 7z format class id, {23170F69-40C1-278A-0000-000600600000} IInArchive.
        internal static readonly Guid SevenZipFormat = new Guid("23170F69-40C1-278A-1000-000110070000");
        /// <summary>
        /// Passed by ref to CreateObject, after SevenZipArchive.Open copies it to a local.
        /// </summary>
        internal static readonly Guid IID_IInArchive = new Guid("23170F69-40C1-278A-0000-000600600000");

        /// <summary>The CreateObject export of the decoder library.</summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int CreateObjectDelegate(
            [In] ref Guid classId,
            [In] ref Guid interfaceId,
            [MarshalAs(UnmanagedType.Interface)] out object outObject);

        /// <summary>IArchiveOpenCallback, passed when an archive is opened.</summary>
        [ComImport]
        [Guid("23170F69-40C1-278A-0000-000600100000")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IArchiveOpenCallback
        {
            void SetTotal(IntPtr files, IntPtr bytes);
            void SetCompleted(IntPtr files, IntPtr bytes);
        }

        /// <summary>
        /// The decoder calls these on the managed ExtractCallback during IInArchive.Extract.
        /// </summary>
        [ComImport]
        [Guid("23170F69-40C1-278A-0000-000600200000")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IArchiveExtractCallback
        {
            void SetTotal(ulong total);

            void SetCompleted([In] ref ulong completeValue);

            /// <summary>
            /// With PreserveSig, the -1 returned by ExtractCallback.GetStream reaches the decoder
            /// as a return code instead of being thrown across the native boundary.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetStream(
                uint index,
                [MarshalAs(UnmanagedType.Interface)] out ISequentialOutStream outStream,
                AskMode askExtractMode);

            void PrepareOperation(AskMode askExtractMode);

            void SetOperationResult(OperationResult resultEOperationResult);
        }

        [ComImport]
        [Guid("23170F69-40C1-278A-0000-000600600000")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IInArchive
        {
            /// <summary>
            /// Returns the HRESULT, which SevenZipArchive.Open checks and formats in its error.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Open(
                [MarshalAs(UnmanagedType.Interface)] IInStream stream,
                [In] ref ulong maxCheckStartPosition,
                [MarshalAs(UnmanagedType.Interface)] IArchiveOpenCallback openCallback);

            void Close();

            uint GetNumberOfItems();

            /// <summary>
            /// Not PreserveSig, so a failing HRESULT throws a COMException in ReadEntries.
            /// </summary>
            void GetProperty(uint index, ItemPropId propId, ref PropVariant value);

            /// <summary>
            /// indices is marshalled as a pointer to its first element, and numItems gives the
            /// count.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Extract(
                [MarshalAs(UnmanagedType.LPArray)] uint[] indices,
                uint numItems,
                int testMode,
                [MarshalAs(UnmanagedType.Interface)] IArchiveExtractCallback extractCallback);

            void GetArchiveProperty(uint propId, ref PropVariant value);

            uint GetNumberOfProperties();

            void GetPropertyInfo(
                uint index,
                [MarshalAs(UnmanagedType.BStr)] out string name,
                out ItemPropId propId,
                out ushort varType);

            uint GetNumberOfArchiveProperties();

            void GetArchivePropertyInfo(
                uint index,
                [MarshalAs(UnmanagedType.BStr)] out string name,
                out uint propId,
                out ushort varType);
        }

        /// <summary>
        /// COM interop does not place inherited methods in the vtable, so IInStream declares Read
        /// again instead of deriving from this interface.
        /// </summary>
        [ComImport]
        [Guid("23170F69-40C1-278A-0000-000300010000")] // ISequentialInStream
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface ISequentialInStream
        {
            /// <summary>
            /// SizeParamIndex = 1 makes the marshaller copy back size bytes into data.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] data, uint size, IntPtr processedSize);
        }

        [ComImport]
        [Guid("23170F69-40C1-278A-0000-000300030000")] // IInStream
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IInStream
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] data, uint size, IntPtr processedSize);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Seek(long offset, uint seekOrigin, IntPtr newPosition);
        }

        [ComImport]
        [Guid("23170F69-40C1-278A-0000-000300020000")] // ISequentialOutStream
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface ISequentialOutStream
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Write([In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] data, uint size, IntPtr processedSize);
        }

        /// <summary>Item property ids.</summary>
        internal enum ItemPropId : uint
        {
            /// <summary>
            /// The values are explicit, so the out-of-order IsDirectory member does not affect the
            /// other ids.
            /// </summary>
            Path = 3,
            Size = 7,
            Attributes = 9,
            IsDirectory = 6,
        }

        /// <summary>EOperationResult</summary>
        internal enum OperationResult
        {
            /// <summary>
            /// Implicit values 0 to 3; SetOperationResult treats anything other than Ok as a
            /// failure.
            /// </summary>
            Ok,
            UnsupportedMethod,
            DataError,
            CrcError,
        }

        /// <summary>PROPVARIANT as filled in by the handler.</summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct PropVariant
        {
            /// <summary>
            /// Type tag at offset 0; the value shares offset 8 in the fields below.
            /// </summary>
            [FieldOffset(0)]
            public ushort VarType;

            // Union of the value fields, as in the Win32 layout.
            [FieldOffset(8)]
            public IntPtr PointerValue;

            [FieldOffset(8)]
            public uint UInt32Value;

            [FieldOffset(8)]
            public ulong UInt64Value;

            [FieldOffset(8)]
            public long Int64Value;

            /// <summary>
            /// Returns null unless the tag is 8, the type that is read here as a BSTR.
            /// </summary>
            public string AsString()
                => VarType == 8 ? Marshal.PtrToStringBSTR(PointerValue) : null;

            public bool AsBool()
                => VarType == 11 && UInt32Value != 0;

            /// <summary>
            /// Signed types are sign-extended: a VT_I4 of -1 becomes 18446744073709551615. Any
            /// unlisted type gives 0.
            /// </summary>
            public ulong AsUInt64()
            {
                switch (VarType)
                {
                    case 19: // VT_UI4
                        return UInt32Value;
                    case 21: // VT_UI8
                        return UInt64Value;
                    case 3:  // VT_I4
                        return (ulong)(int)UInt32Value;
                    case 20: // VT_I8
                        return (ulong)Int64Value;
                    default:
                        return 0;
                }
            }

            /// <summary>
            /// Frees only the string case, then resets the tag and pointer so a second Clear does
            /// nothing.
            /// </summary>
            public void Clear()
            {
                if (VarType == 8 && PointerValue != IntPtr.Zero)
                    Marshal.FreeBSTR(PointerValue);
                VarType = 0;
                PointerValue = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Implicit values 0, 1 and 2; only Extract gets an output stream in GetStream.
        /// </summary>
        internal enum AskMode
        {
            Extract,
            Test,
            Skip,
        }
    }
}
