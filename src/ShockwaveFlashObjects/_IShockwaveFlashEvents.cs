/*
 * Declares the dispatch event interface through which the COM control reports ready-state changes,
 * progress, commands and call requests to a managed sink. Calls arrive through IDispatch, so each
 * method is matched by its DispId rather than by its position.
 */
namespace ShockwaveFlashObjects
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [Guid("D27CDB6D-AE6D-11CF-96B8-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
    [ComVisible(true)]
    public interface _IShockwaveFlashEvents
    {
        /// <summary>
        /// PreserveSig keeps the signature as declared instead of rewriting it around an HRESULT.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(-609)]
        void OnReadyStateChange(int newState);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(1958)]
        void OnProgress(int percentDone);

        /// <summary>
        /// Both strings are marshalled as BSTRs, the COM string type.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(150)]
        void FSCommand([In] [MarshalAs(UnmanagedType.BStr)] string command, [In] [MarshalAs(UnmanagedType.BStr)] string args);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(197)]
        void FlashCall([In] [MarshalAs(UnmanagedType.BStr)] string request);
    }
}
