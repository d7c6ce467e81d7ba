// Stand-in for Microsoft.VisualStudio.Debugger.Interop.11.0, which no registry here serves: only the one interface the package implements.
namespace Microsoft.VisualStudio.Debugger.Interop
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The debugger calls DisplayValue on a UIVisualizer service for a variable whose natvis type names it.
    /// </summary>
    [ComImport]
    [Guid("E8EB78C4-0569-4B6A-BC28-4D5E1B0A350A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVsCppDebugUIVisualizer
    {
        [PreserveSig]
        int DisplayValue(uint ownerHwnd, uint visualizerId, IDebugProperty3 debugProperty);
    }
}
