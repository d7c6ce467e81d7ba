using Microsoft.VisualStudio.Debugger.Interop;

using System.ComponentModel; // IComponent
using System.Collections.Generic; // List<>
using Microsoft.VisualStudio.TextManager.Interop;

namespace SyvaVik.VSPackageTupleVis
{
    public enum ExprFieldType
    {
        eExprFTbstrFullName,
        eExprFTbstrName,
        eExprFTbstrType,
        eExprFTbstrValue
    }

    /// <summary>
    /// Liste der Command-IDs in der guids.templ.h
    /// </summary>
    static class PkgCmdIDList
    {
        /// <summary>
        /// These share values with the next pair, so the two groups must belong to different
        /// command sets.
        /// </summary>
        public const uint cmdidStartVisualizerTool = 0x00100;
        public const uint cmdidVisualizerTool = 0x00101;
        public const uint cmdidVisualizer = 0X00100;
        public const uint cmdidHVariableInspect = 0X00101;


        /// <summary>
        /// Toolbar commands must match the ids in guids.templ.h; the values run 305 to 310.
        /// </summary>
        public const int cmdidClearWindow = 305; 
        public const int cmdidZoomIn      = 306 ;
        public const int cmdidZoomOut     = 307 ;
        public const int cmdidHand        = 308 ;
        public const int cmdidFit         = 309 ;
        public const int cmdidStackframe  = 310 ;

        public const int ToolbarID = 0x1000;
    };

    /// <summary>
    /// Arten von Bildern, die der Debugger zurueckliefern kann
    /// </summary>
    public enum enImageKind
    {
        /// <summary>
        /// -1 marks no known kind; the other values start at 0 and may be used as indices.
        /// </summary>
        eIKUndef = -1 ,
        eIKByte = 0 ,
        eIKInt = 1 ,
        eIKInt64 = 2 ,
        eIKFloat = 3
    }

    /// <summary>
    /// Farbkanaele RGB
    /// </summary>
    public enum enColorChannel
    {
        /// <summary>
        /// Values 0 to 2 follow RGB order.
        /// </summary>
        eColChRed = 0 ,
        eColChGreen = 1 ,
        eColChBlue = 2
    }

    /// <summary>
    /// Element type codes of a tuple; 8 marks a mixed tuple whose elements carry their own code
    /// </summary>
    public enum HTupleType
    {
        INTEGER = 1 ,
        DOUBLE = 2 ,
        STRING = 4
    }

    /// <summary>
    /// Result codes of the inspect methods; E_FAIL has the value of VSConstants.E_FAIL
    /// </summary>
    static class tools
    {
        public enum Hresult
        {
            S_OK = 0 ,
            E_FAIL = unchecked((int)0x80004005)
        }
    }

    /// <summary>
    ///  Ausprichtung der Inspect-Variablenfelder im Viewerfenster
    /// </summary>
    public enum enLayoutDirection
    {
        eLDUndef = -1 ,
        eLDVert = 0 ,
        eLDHorz = 1
    }
}
