/*
 * Reads a tuple out of a paused debuggee and turns it into an array of strings plus a type label,
 * using debugger expression evaluation and raw memory reads through the package. DisplayValue
 * takes two pointer values from the inspected property. HTuplePtrs2HctuplePtr turns them into the
 * address of an Hctuple. HcTupleExpr2StringArray reads that Hctuple's count, type and element
 * block, decodes each element, and the result is shown in a tool window. HTupleVariable2String
 * starts from a variable name instead, following the same pointer path for C++ and evaluating
 * array members one by one for C#.
 */
namespace SyvaVik.VSPackageTupleVis
{
    using System;
    using System.Globalization;
    using System.Data;

    using EnvDTE80;

    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Debugger.Interop;
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// A basic tuple visualizer for debugging purposes.
    /// It reads the values of tuple variables from the debuggee
    /// and returns them as strings.
    /// </summary>
    internal class HTupleVisualizerService : IHTupleVisualizerService {
        // ----- instance variables -----
        private VSPackageTupleVisPackage package;
        /// <summary>
        /// Element width in bytes, filled by SetEnvironmentParameters; the integer and string cases
        /// compare it to 4 to choose 32- or 64-bit reads, and HTuplePtrs2HctuplePtr uses it as a
        /// byte offset.
        /// </summary>
        private int        memsize;
        /// <summary>
        /// Debuggee language from SetEnvironmentParameters; it chooses between C++ and C#
        /// expression syntax.
        /// </summary>
        private DebuggeeLang  DebLang;
        private bool       boolhalconXL;

        // ----- methods -----
        public HTupleVisualizerService(VSPackageTupleVisPackage pkg) {
            // The package supplies all debugger access used here: expression evaluation, memory
            // reads, the current frame and the tool window.
            this.package = pkg;
        }

        /// <summary>

        /// This method is invoked when the debugger is to display the value of a
        /// variable for which a value visualizer is defined. It reads the tuple
        /// behind the inspected variable.
        /// </summary>
        /// <param name="ownerHwnd">A handle to the owning window. This is the parent window for the custom window about to be created.</param>
        /// <param name="visualizerId">UI element identifier. This is the menu command identifier assigned to the visualizer.</param>
        /// <param name="debugProperty">Represents a program element such as property, method, property, parameter, or attribute for the inspected variable.</param>
        public int DisplayValue(uint ownerHwnd, uint visualizerId, IDebugProperty3 debugProperty) {

            int hr = 0;
            // Get the property info for the property that we're visualizing.
              DEBUG_PROPERTY_INFO[] pi = new DEBUG_PROPERTY_INFO[1];
            // pi[0] becomes the parent whose children at index 1 and 2 supply the two pointer
            // values read below.
            hr = debugProperty.GetPropertyInfo(
              enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ALL,
              10, // decimal radix
              1000, // timeout = 1 s
              new IDebugReference2[0], 0, pi);

            DEBUG_PROPERTY_INFO info1 = this.package.GetChildPropertyAt(1, pi[0]);

            string value1 = info1.bstrValue; // the value of the expression as a string in hexadecimal
            // Substring(2) drops the two-character 0x prefix before hex parsing, so for example
            // "0x1f40" parses to 8000.
            ulong keymData = ulong.Parse(value1.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

            DEBUG_PROPERTY_INFO info2 = this.package.GetChildPropertyAt(2, pi[0]);

            string value2 = info2.bstrValue;
            // Which of the two pointers is actually used is decided in HTuplePtrs2HctuplePtr by
            // whether this second one is zero.
            ulong keymDataPtr = ulong.Parse(value2.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            // The tuple is read only when a current stack frame exists, since expressions can only
            // be evaluated in a frame; hr reports only the GetPropertyInfo outcome.
            IDebugStackFrame2 iframe = this.package.GetCurrentStackFrame();
            if (iframe != null) {
                ulong keyHctuple = this.HTuplePtrs2HctuplePtr(keymData, keymDataPtr);
                string type = "";
                // sa is null for an empty tuple, which the next call turns into a length of 0.
                string[] sa = this.HcTupleExpr2StringArray(keyHctuple, pi[0].bstrName, out type);
                // With create set to true, FindToolWindow returns window instance 0 and creates it
                // on first use.
                ToolWindowService toolWindow = (ToolWindowService)this.package.FindToolWindow(typeof(ToolWindowService), 0, true);
                toolWindow.ShowHTuple(sa, pi[0].bstrName, sa == null ? 0 : sa.Length, type);
                // ThrowOnFailure turns a failing HRESULT from Show into an exception.
                ErrorHandler.ThrowOnFailure(((IVsWindowFrame)toolWindow.Frame).Show());
            }
            return hr;
        }

        /// <summary>
        /// Returns a one-element message array when the count cannot be read, null when the count
        /// is zero, and otherwise one string per element. varType is LONG, DOUBLE, STRING or MIXED
        /// depending on the kinds actually decoded, and stays "none" if no known kind appears.
        /// </summary>
        public string[] HcTupleExpr2StringArray(ulong keyHctuple, string sHTupleName, out string varType) {
            string[] sa = new string[1];
            sa[0] = "Failed";
            varType = "none";
            int elemsize;

            // The address is embedded as a decimal literal, e.g. keyHctuple 4096 gives
            // "((Hctuple*)(4096))->num".
            string sHTupleNum = "((Hctuple*)(" + keyHctuple + "))->num";
            int num     = this.package.Expr2Integer(sHTupleNum);                    // num of var
            // Expr2Integer signals failure with -1; varType is cleared so the caller shows no
            // type.
            if (num == -1)
            {
                sa[0] = "Expr2Integer failed";
                varType = "";
                return sa;
            }

            string expr_elem_cpar = "((Hctuple*)(" + keyHctuple + "))->elem.cpar";
            string sHType = "((Hctuple*)(" + keyHctuple + "))->type";
            int tuple_type = this.package.Expr2Integer(sHType);


            // Type 8 uses 16-byte elements whose own type tag sits at byte 8 of each element;
            // doubles take 8 bytes; every other type takes memsize bytes.
            if (tuple_type == 8) {
                elemsize = 16;
            }
            else if (tuple_type == (int)HTupleType.DOUBLE) {
                elemsize = 8;
            } else {
                this.package.SetEnvironmentParameters(out memsize, out DebLang, out boolhalconXL);
                elemsize = memsize;
            }
            // Example: 3 doubles read 24 bytes, while 3 elements of type 8 read 48 bytes.
            uint readbytes = (uint)(elemsize * num);
            byte[] ba = this.package.ReadMemoryBytesAtExpression(expr_elem_cpar, readbytes);

            sa = new string[num];

            // for informatin

            bool boolInteger = false;
            bool boolDouble = false;
            bool boolString = false;

            // The memory read above has already run with a byte count of 0, and the caller
            // receives null instead of an array.
            if (num == 0)
                return null;
            for (int i = 0; i <= num-1; i++) {
                int cur_type = tuple_type;
                // Example: element 2 has its type tag at 16*2+8 = 40 and its value starting at 32.
                if (tuple_type == 8) {
                    // each element carries its own type behind the value
                    cur_type = BitConverter.ToInt32(ba, 16*i+8);
                }
                switch (cur_type) {
                    case (int)HTupleType.INTEGER:

                        long iElem = 0;
                        // A memsize of 4 means 32-bit integers and any other value reads 8 bytes;
                        // the offset still steps by elemsize, so in the 16-byte layout element i
                        // starts at 16*i.
                        if (this.memsize == 4)
                        {
                            iElem = BitConverter.ToInt32(ba, elemsize*i);
                        }
                        else
                        {
                            iElem = BitConverter.ToInt64(ba, elemsize * i);
                        }
                        sa[i] = iElem.ToString();
                            
                        boolInteger = true;
                        break;

                    case (int)HTupleType.DOUBLE:
                        // ToString() uses the current culture, so the decimal separator follows
                        // the host's settings.
                        double dElem = BitConverter.ToDouble(ba, elemsize*i);
                        sa[i] = dElem.ToString();

                        boolDouble = true;
                        break; 

                    case (int)HTupleType.STRING:
                            ulong utf8seqPtr;
                            // The element holds a pointer to the character data, 4 or 8 bytes wide
                            // according to memsize.
                            if (this.memsize == 4)
                            {
                                utf8seqPtr = BitConverter.ToUInt32(ba, elemsize * i);
                            }
                            else
                            {
                                utf8seqPtr = BitConverter.ToUInt64(ba, elemsize * i);
                            }
                            // Casting to char* makes the debugger show the text, which follows the
                            // address; everything from the first double quote on is kept, quotes
                            // included.
                            string str_at_utf8seqPtr = "((char*)" + utf8seqPtr.ToString() + ")";
                            string str_bstrValue = this.package.ExprField2String(str_at_utf8seqPtr, ExprFieldType.eExprFTbstrValue);     // read memory at expression(str_char_ptr)
                            string str_str = str_bstrValue.Substring(str_bstrValue.IndexOf("\""));                              // strip address
                            sa[i] = str_str;

                        boolString = true;
                            break;

                     // Unknown element types leave sa[i] null and do not affect varType.
                     default :
                        break;
                }
            }// for
            // One kind seen gives its own name, and two or more give MIXED. For example, integers
            // plus strings first set LONG, then STRING, and the checks below then overwrite that
            // with MIXED.
            if (boolInteger) {
                varType = "LONG";
            }
            if (boolDouble) {
                varType = "DOUBLE";
            }
            if (boolString) {
                varType = "STRING";
            }
            if (boolInteger) {
                if (boolDouble || boolString) {
                    varType = "MIXED";
                }
            }
            if (boolDouble) {
                if (boolInteger || boolString) {
                    varType = "MIXED";
                }
            }
            if (boolString) {
                if (boolDouble || boolInteger) {
                    varType = "MIXED";
                }
            }
            
            return sa;
        }
        /// <summary>
        /// Builds a single-row table with one column per string, the columns named "0", "1", "2"
        /// and so on.
        /// </summary>
        static private System.Data.DataTable StringArray2DataTable(string[] strArray) {
            System.Data.DataTable dt = new System.Data.DataTable();
            for (int i = 0; i < strArray.Length; i++)
            {
                dt.Columns.Add(i.ToString());
            }
            dt.Rows.Add(strArray);
            return dt;
        }

        /// <summary>
        /// Visualize the contents of a tuple variable
        /// </summary>
        /// <param name="sVariable">C++ or C# variable name</param>
        public string[] HTupleVariable2String(string sVariable, out string type) {
            // memsize and DebLang are refreshed first because both paths and HTuplePtrs2HctuplePtr
            // depend on them. For any other language, a one-element array holding null is returned
            // and type stays empty.
            this.package.SetEnvironmentParameters(out memsize, out DebLang, out boolhalconXL);
            string[] sa = new string[1];
            type = "";

            if (DebLang == DebuggeeLang.Cpp) {
                // The variable's address is cast to the tuple class to read its mData and mDataPtr
                // members, and the ", d" format specifier makes the debugger show them as decimal
                // numbers for Expr2ulPointer.
                string sDataExpr    = "(*((HalconCpp::HTuple*)(&(" + sVariable + ")))).mData, d";
                ulong keymData      = this.package.Expr2ulPointer(sDataExpr);

                string sDataPtrExpr = "(*((HalconCpp::HTuple*)(&(" + sVariable + ")))).mDataPtr, d";
                ulong keymDataPtr   = this.package.Expr2ulPointer(sDataPtrExpr);

                ulong keyHctuple    = this.HTuplePtrs2HctuplePtr(keymData, keymDataPtr);
                sa = this.HcTupleExpr2StringArray(keyHctuple, sVariable, out type);
                
            }
            else if (DebLang == DebuggeeLang.CSharp) {
                this.package.ExprField2String(sVariable, ExprFieldType.eExprFTbstrValue);
                
                // check if iLength == 0 => empty tuple
                uint ilength = Convert.ToUInt32(this.package.ExprField2String(sVariable + ".data.iLength", ExprFieldType.eExprFTbstrValue));
                // An empty tuple still gets one slot, so the EMPTY case has sa[0] to write its
                // message into.
                if (ilength == 0)
                    ilength = 1;
                sa = new string[ilength];
                    

                // The displayed Type value picks which array member is read, and the label is
                // rewritten in lower case. Each element costs one expression evaluation, and an
                // unlisted type leaves the entries null and keeps the raw type text.
                type = this.package.ExprField2String(sVariable + ".Type", ExprFieldType.eExprFTbstrValue);
                switch (type)
                {
                    case "INTEGER":
                        for (uint i = 0; i < ilength; i++)
                            sa[i] = this.package.ExprField2String(sVariable + ".IArr[" + i + "]", ExprFieldType.eExprFTbstrValue);
                        type = "integer";
                        break;
                    case "LONG":
                        for (int i = 0; i < ilength; i++)
                            sa[i] = this.package.ExprField2String(sVariable + ".LArr[" + i + "]", ExprFieldType.eExprFTbstrValue);
                        type = "long";
                        break;
                    case "DOUBLE":
                        for (int i = 0; i < ilength; i++)
                            sa[i] = this.package.ExprField2String(sVariable + ".DArr[" + i + "]", ExprFieldType.eExprFTbstrValue);
                        type = "double";
                        break;
                    case "STRING":
                        for (int i = 0; i < ilength; i++)
                            sa[i] = this.package.ExprField2String(sVariable + ".SArr[" + i + "]", ExprFieldType.eExprFTbstrValue);
                        type = "string";
                        break;
                    case "MIXED":
                        for (int i = 0; i < ilength; i++)
                            sa[i] = this.package.ExprField2String(sVariable + ".data.OArr[" + i + "]", ExprFieldType.eExprFTbstrValue);
                        type = "mixed";
                        break;
                    case "EMPTY":
                        sa[0] = "empty";
                        type = "none";
                        break;
                }
            }
            return sa;
        }// HTupleVariable2String

        /// <summary>
        /// Finds the address of the Hctuple. When keymDataPtr is zero, it reads the pointer-sized
        /// value stored memsize bytes past keymData and adds 16; otherwise it adds 16 to
        /// keymDataPtr directly. For example, keymDataPtr 8192 in C++ yields "((size_t)(8192) +
        /// 16), d", which evaluates to 8208.
        /// </summary>
        public ulong HTuplePtrs2HctuplePtr(ulong keymData, ulong keymDataPtr) {
            this.package.SetEnvironmentParameters(out memsize, out DebLang, out boolhalconXL);
            ulong keyHctuple = 0;
            string sHctpEv = "";
            if (keymDataPtr == 0) {
                if (DebLang == DebuggeeLang.Cpp) {
                    sHctpEv = "(((size_t)(*(size_t*)(((size_t)" + keymData + ") + " + memsize.ToString() + "))) +" + 16 + "), d";
                } else if (DebLang == DebuggeeLang.CSharp) {
                    // The C# form uses System.UIntPtr in place of size_t and carries no format
                    // suffix.
                    sHctpEv = "(((System.UIntPtr)(*(System.UIntPtr*)(((System.UIntPtr)" + keymData + ") + " + memsize.ToString() + "))) +" + 16 + ")";
                }
            } else {
                if (DebLang == DebuggeeLang.Cpp) {
                    sHctpEv = "((size_t)(" + keymDataPtr + ") + " + 16 + "), d";
                } else if (DebLang == DebuggeeLang.CSharp) {
                    sHctpEv = "((System.UIntPtr)(" + keymDataPtr + ") + " + 16 + ")";
                }
            }
            keyHctuple = this.package.Expr2ulPointer(sHctpEv);
            return keyHctuple;
        }
    }
}
