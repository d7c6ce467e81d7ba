namespace SyvaVik.VSPackageTupleVis
{
    using System.Runtime.InteropServices;

    using Microsoft.VisualStudio.Debugger.Interop;

    /// <summary>
    /// The tuple visualizer service; its GUID is the service id that the natvis UIVisualizer names.
    /// </summary>
    [Guid("2428ad1f-bfd2-400e-8bc3-e3a3a64e500e")]
    public interface IHTupleVisualizerService : IVsCppDebugUIVisualizer
    {
    }
}
