/*
 * Delegate types, hidden from COM, for handlers taking a ready-state value or a progress
 * percentage.
 */
namespace ShockwaveFlashObjects
{
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    public delegate void _IShockwaveFlashEvents_OnReadyStateChangeEventHandler(int newState);

    [ComVisible(false)]
    public delegate void _IShockwaveFlashEvents_OnProgressEventHandler(int percentDone);
}
