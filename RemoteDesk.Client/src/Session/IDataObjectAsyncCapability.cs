using System.Runtime.InteropServices;

namespace RemoteDesk.Client.Session;

/// <summary>
/// shldisp.h IDataObjectAsyncCapability (formerly IAsyncOperation): lets Explorer paste from a
/// data object on a background thread. Methods in vtable order; HRESULTs map to exceptions.
/// </summary>
[ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDataObjectAsyncCapability
{
    void SetAsyncMode(int fDoOpAsync);
    void GetAsyncMode(out int pfIsOpAsync);
    void StartOperation(IntPtr pbcReserved);
    void InOperation(out int pfInAsyncOp);
    void EndOperation(int hResult, IntPtr pbcReserved, uint dwEffects);
}
