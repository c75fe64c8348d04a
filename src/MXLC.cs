/*
 * Declares internal delegate types for a native reallocation callback and for error status
 * notifications.
 */
namespace NationalInstruments.MXLC
{
    #region Native Method Declarations
    // Callback delegate declarations
    internal delegate bool nierr_ReallocJson(ref nierr_Status s, uint size);
    #endregion

    internal delegate void OnError(NIErrStatus status);
}
