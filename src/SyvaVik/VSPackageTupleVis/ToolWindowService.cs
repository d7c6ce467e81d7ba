/*
 * Shows the debuggee's image, region, contour and tuple variables in a Visual Studio tool window
 * while debugging. The pane registers its toolbar commands and lists the locals whose type text
 * matches. It then reads a selected object's memory through debugger expressions built as strings,
 * in C++ or C# syntax depending on DebLang. The bytes it gets back become bitmaps, region
 * overlays, polylines or tuple text, and all drawing goes through twContent. ShowHObject loads
 * memsize, DebLang and boolhalconXL from pkg, and every DisplayDB_ and conversion helper uses
 * those fields. So ShowHObject must run before them, and pkg must be assigned first.
 */
#region Using directives

using System;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Media;
using System.ComponentModel;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;

using EnvDTE;
using EnvDTE80;

#endregion Using directives

namespace SyvaVik.VSPackageTupleVis
{
    /// <summary>
    /// Custom Toolwindow.
    /// </summary>
    [
        Guid("769b33ba-7e38-4134-a08e-77be3bf524e9")
    ]
    public class ToolWindowService : ToolWindowPane
    {
        #region Unmanaged code methods
        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap creates, once a WPF BitmapSource has
        /// been built from it; without this call each displayed object would leave one handle
        /// allocated.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);
        #endregion

        /// <summary>
        /// Created in the constructor before the toolbar handlers are bound, so every handler and
        /// display path can call into it.
        /// </summary>
        public ToolWindowContent twContent;
        /// <summary>
        /// Assigned from outside; UpdateStackFrame returns early while it is null, but ShowHObject,
        /// ShowVariable and the readers dereference it without a check.
        /// </summary>
        public VSPackageTupleVisPackage pkg;
        /// <summary>
        /// Pointer size in bytes of the debuggee, filled by SetEnvironmentParameters; it is the
        /// unit for all offset arithmetic, e.g. with 8 a tuple's element count sits at key + 16 and
        /// its array pointer at key + 8.
        /// </summary>
        int memsize;
        /// <summary>
        /// Selects the expression syntax; queries are built only for the Cpp and CSharp cases, and
        /// Basic only for the channel count in DisplayDB_OBJECT.
        /// </summary>
        DebuggeeLang DebLang;
        /// <summary>
        /// Switches every reader to the wider layout: double instead of float contour coordinates,
        /// 32-bit instead of 16-bit run fields, and different region header offsets.
        /// </summary>
        bool boolhalconXL;



        /// <summary>
        /// Byte counts added to the region address, after the fixed header offset, to reach the
        /// stored runs pointer; the XL value is used when boolhalconXL is set.
        /// </summary>
        ulong sizeHRegFeature, sizeHRegFeatureXL;

        /// <summary>
        /// Builds the pane: content first, then caption, icon and toolbar, then command handlers,
        /// then the placeholder text and finally Content, so the window is never attached without
        /// its content object.
        /// </summary>
        public ToolWindowService() : base(null)
        {
            sizeHRegFeature = 264;
            sizeHRegFeatureXL = 280;
            // Set the window title.
            this.twContent = new ToolWindowContent(this);
            this.Caption = "HALCON Variable Inspect";
            this.BitmapResourceID = 302;
            this.BitmapIndex = 0;
            // The toolbar and each button below share one command-set GUID and differ only in
            // their command ID.
            this.ToolBar = new CommandID(GuidList.guidVSPackageTupleVisCmdSet,
                                              PkgCmdIDList.ToolbarID);
            this.ToolBarLocation = (int)VSTWT_LOCATION.VSTWT_TOP;

            // Hook up the toolbar commands.
            OleMenuCommandService mcs = (this.GetService(typeof(IMenuCommandService)) as OleMenuCommandService);
            // When the menu command service cannot be obtained, no handler is registered and the
            // toolbar buttons have no effect on this pane.
            if (null != mcs)
            {
                // Each pair below binds one toolbar command ID to the private handler that runs
                // when the button is pressed.
                CommandID menuCommandIDreset =
                      new CommandID(GuidList.guidVSPackageTupleVisCmdSet,
                      PkgCmdIDList.cmdidClearWindow);
                MenuCommand menuItemreset = new MenuCommand(
                    new EventHandler(this.ButtonReset), menuCommandIDreset);
                mcs.AddCommand(menuItemreset);

                CommandID menuCommandIDZoomIn =
                    new CommandID(GuidList.guidVSPackageTupleVisCmdSet,
                    PkgCmdIDList.cmdidZoomIn);
                MenuCommand menuItemZoomIn = new MenuCommand(
                    new EventHandler(this.ButtonZoomIn), menuCommandIDZoomIn);
                mcs.AddCommand(menuItemZoomIn);

                CommandID menuCommandIDZoomOut =
                    new CommandID(GuidList.guidVSPackageTupleVisCmdSet,
                    PkgCmdIDList.cmdidZoomOut);
                MenuCommand menuItemZoomOut = new MenuCommand(
                    new EventHandler(this.ButtonZoomOut), menuCommandIDZoomOut);
                mcs.AddCommand(menuItemZoomOut);

                CommandID menuCommandIDHand =
                    new CommandID(GuidList.guidVSPackageTupleVisCmdSet,
                    PkgCmdIDList.cmdidHand);
                MenuCommand menuItemHand = new MenuCommand(
                    new EventHandler(this.ButtonHand), menuCommandIDHand);
                mcs.AddCommand(menuItemHand);

                CommandID menuCommandIDZoomFit =
                    new CommandID(GuidList.guidVSPackageTupleVisCmdSet,
                    PkgCmdIDList.cmdidFit);
                MenuCommand menuItemZoomFit = new MenuCommand(
                    new EventHandler(this.ButtonFit), menuCommandIDZoomFit);
                mcs.AddCommand(menuItemZoomFit);
                    
                // This button rebuilds the variable list from the current stack frame through
                // UpdateStackFrame.
                CommandID menuCommandIDStackframeUpdate =
                    new CommandID(GuidList.guidVSPackageTupleVisCmdSet,
                    PkgCmdIDList.cmdidStackframe);
                MenuCommand menuItemStackframeUpdate = new MenuCommand(
                    new EventHandler(this.ButtonStackframe), menuCommandIDStackframeUpdate);
                mcs.AddCommand(menuItemStackframeUpdate);
                
            }

            // Stays visible until the first object is displayed or the window is cleared.
            this.twContent.DisplayLowerString("Waiting to display HALCON variables...");

            // Set the toolwindowpane content.
            this.Content = this.twContent;
        }
        #region Toolwindow command handling
        /// <summary>
        /// Zoom, fit and reset buttons only forward to twContent, which owns the view state.
        /// </summary>
        void ButtonZoomIn(object sender, EventArgs arguments)
        {
            this.twContent.ZoomIn();
        }

        void lastOperation()
        {
            this.twContent.ZoomIn();
        }

        void ButtonZoomOut(object sender, EventArgs arguments)
        {
            this.twContent.ZoomOut();
        }

        /// <summary>
        /// Switches back to the image grid before clearing, so the cleared canvas is the one left
        /// visible, then drops the cached pixel data and the drawing.
        /// </summary>
        void ButtonReset(object sender, EventArgs arguments)
        {
            this.HideTupleWindow();
            this.twContent.ClearImgData();
            this.twContent.ClearWindow();
        }

        void ButtonFit(object sender, EventArgs arguments)
        {
            this.twContent.FitWindow();
        }


        void ButtonHand(object sender, EventArgs arguments)
        {

        }

        /// <summary>
        /// Manual refresh of the variable list for the current frame.
        /// </summary>
        void ButtonStackframe(object sender, EventArgs arguments)
        {
            UpdateStackFrame();
        }
        #endregion

        #region Manual variable and tuple inspection
        /// <summary>
        /// Rebuilds lbVariables from the locals of the current frame, keeping only names whose type
        /// text contains "HObjectBase" or "Halcon". In the eVSUnknown state it keeps the previous
        /// selection by name and clears the canvas. pkg.foundLocalVariable ends true as soon as any
        /// local is enumerated, matching or not.
        /// </summary>
        public void UpdateStackFrame()
        {  
            if (this.pkg == null)
                return;

            // curState comes from GetLastViewedVariable; a second, separate query through
            // GetLastViewedVariableState decides the canvas clear below.
            enVariableState curState;
            this.pkg.GetLastViewedVariable(out curState);

            EnvDTE.Expressions locals;
            locals = pkg.GetLocals();

            // With no locals the list is emptied; the canvas is cleared only in the unknown state,
            // so an object already shown stays on screen otherwise.
            if (locals == null)
            {
                this.twContent.lbVariables.Items.Clear();
                if (curState == enVariableState.eVSUnknown)
                    this.twContent.ClearWindow();
                return;
            }

            if (pkg.GetLastViewedVariableState() == enVariableState.eVSUnknown)
                this.twContent.ClearWindow();

            string lastVar;

            // The current selection is remembered only in the eVSUnknown state, so that it can be
            // reselected after the list is rebuilt.
            if (curState == enVariableState.eVSUnknown && this.twContent.lbVariables.HasItems && this.twContent.lbVariables.SelectedItem != null)
                lastVar = this.twContent.lbVariables.SelectedItem.ToString();
            else
                lastVar = "";

            // Cleared before refilling, and the flag reset, so the flag reports only what this
            // enumeration found.
            this.twContent.lbVariables.Items.Clear();
            pkg.foundLocalVariable = false;

            foreach (EnvDTE.Expression curLoc in locals)
            {
                pkg.foundLocalVariable = true;

                string typeStr = pkg.LocalExpression2String(curLoc);

                // A substring test on the type text; any type naming either string is listed,
                // whether or not it can later be displayed.
                if (typeStr.Contains("HObjectBase") || typeStr.Contains("Halcon"))
                {
                    // Items.Add returns the new index, which is used at once to reselect the
                    // remembered name.
                    int itemAdd = this.twContent.lbVariables.Items.Add(curLoc.Name);

                    if (curState == enVariableState.eVSUnknown)
                    {
                        if (lastVar != "")
                        {
                            if(curLoc.Name == lastVar)
                                this.twContent.lbVariables.SelectedItem = this.twContent.lbVariables.Items.GetItemAt(itemAdd);
                        }
                    }
                }
            }
           
            // Sorting is applied only when the context-menu option is checked; descriptions are
            // cleared first so repeated refreshes do not stack them.
            if (twContent.VariablesCMISortByName.IsChecked == true)
            {
                twContent.lbVariables.Items.SortDescriptions.Clear();
                // An empty property name sorts the items by themselves, here the variable-name
                // strings, in ascending order.
                twContent.lbVariables.Items.SortDescriptions.Add(new SortDescription("",System.ComponentModel.ListSortDirection.Ascending));
            }

            return;
        }

        /// <summary>
        /// Switches to the text grid and writes a header plus one line per element; sContent must
        /// hold at least length entries. Example: name "t", type "int", length 2, content {"3","5"}
        /// gives "t  HTuple(int)  Length: 2" then " [0]  3" and " [1]  5".
        /// </summary>
        public void ShowHTuple(string[] sContent, string sHTupleName, int length, string varType)
        {
            this.ShowTupleWindow();

            // A null array, or a first entry containing "empty", is reported with length 0 and no
            // element lines, whatever length was passed.
            if (sContent == null || sContent[0].Contains("empty"))
            {
                this.twContent.twTupleTextBlock.Text = sHTupleName + "  HTuple(" + varType + ")  Length: " + 0 + "\n";
                return;
            }

            this.twContent.twTupleTextBlock.Text = sHTupleName + "  HTuple(" + varType + ")  Length: " + length + "\n";
            for (int ctr = 0; ctr < length; ctr++)
            {
                this.twContent.twTupleTextBlock.Text += " [" + ctr + "]  " + sContent[ctr] + "\n";
            }
        }

        /// <summary>
        /// Shows a HObject in the extended HALCON window.
        /// </summary>
        /// <param name="HKey">HObject key</param>
        /// <param name="sHObjectName">Name of the HObject.</param>
        public int ShowHObject(ulong HKey, string sHObjectName)
        {
            // Returns to the image grid first, because every branch below draws graphics rather
            // than tuple text.
            this.HideTupleWindow();



            // Refreshes memsize, DebLang and boolhalconXL; every DisplayDB_ helper and reader
            // below depends on these being current for the debuggee.
            this.pkg.SetEnvironmentParameters(out memsize, out DebLang,out boolhalconXL);
            int returnValue = VSConstants.S_OK;

            // Without a stack frame nothing is evaluated and S_OK is returned.
            if (this.pkg.LastFrame != null)
            {
                string query = "";
                // Reads the first 32 bits at the key address, the type value that Magic2String
                // names; for a language other than Cpp or CSharp the query stays empty.
                if (DebLang == DebuggeeLang.Cpp)
                {
                    query = "*((unsigned int*)(" + HKey + "))";
                }
                if (DebLang == DebuggeeLang.CSharp)
                {
                    query = "*((int*)(" + HKey + "))";
                }

                // -1 is treated as a failed evaluation; a zero key gets its own message, and -1
                // itself is returned to the caller rather than an HRESULT constant.
                int type = pkg.Expr2Integer(query);
                if (type == -1)
                {
                    if (HKey == 0)
                        this.pkg.Message2Debuggee("Variable doesn't seem to be correctly initialized!");
                    else
                        this.pkg.Message2Debuggee("Not able to get type of desired variable!");

                    return type;
                }

                // The cases Magic2String calls DB_REGION and DB_IMAGE draw nothing and return
                // S_OK; Region/Image, DB_TUPLE and the contour and polygon cases are drawn; any
                // other value yields E_FAIL.
                switch (type)
                {
                    case 0x499602D3: //DB_REGION  //Initialized hobject
                    case 0x499602D4: //DB_IMAGE
                        break;
                    case 0x499602D5: //hobject region or image  //-var val
                        returnValue = DisplayDB_OBJECT(HKey, sHObjectName);
                        break;
                    case 0x499602D6:
                        // A tuple reached this way is never forced, so large tuples stop at the
                        // size prompt.
                        returnValue = DisplayDB_TUPLE(HKey, sHObjectName, false);
                        break;
                    case 0x499602D7:	//XLD_CONTOUR_ID
                    case 0x499602D8:	//XLD_POLYGON_ID
                        returnValue = DisplayDB_XLD(type,HKey, sHObjectName);
                        break;
                    default:
                        returnValue = VSConstants.E_FAIL; //not a HObject, still type not supported
                        break;
                }
            }
            return returnValue;

        }

        /// <summary>
        /// Shows a variable in the toolwindow.
        /// </summary>
        /// <param name="var_name">Name of the variable.</param>
        /// <param name="force_update">Forces an update of the variable in the dialog</param>
        public void ShowVariable(string var_name, bool force_update)
        {
            // Display happens inside the package; this pane only forwards the name and the force
            // flag.
            this.pkg.InspectVariable(var_name, force_update);
        }

        /// <summary>
        /// The two grids share one area and only one is visible; the coordinate text is cleared on
        /// every switch.
        /// </summary>
        public void HideTupleWindow()
        {
            this.twContent.gridIconicData.Visibility = Visibility.Visible;
            this.twContent.gridTupleData.Visibility = Visibility.Hidden;
            this.twContent.twCoordText.Text = "";
        }
        public void ShowTupleWindow()
        {
            this.twContent.gridIconicData.Visibility = Visibility.Hidden;
            this.twContent.gridTupleData.Visibility = Visibility.Visible;
            this.twContent.twCoordText.Text = "";
        }
        #endregion

        #region Global protected code elements
        #region halcon data access
        /// <summary>
        /// Walks an object tuple: a 32-bit count at keyPtr + 2*memsize and an element array pointer
        /// at keyPtr + memsize. Each element is a pointer-sized key whose first 32 bits give its
        /// type. Example with memsize 8: count at key+16, array at key+8, element 3 read from
        /// array+24. Elements go to the object or contour display.
        /// </summary>
        public int DisplayDB_TUPLE(ulong keyPtr, string sHObjectName, bool forceEvaluation)
        {
            string elem_num_query = "";
            ulong Elem_key = 0;
            string res = "";

     

            // For any language other than Cpp or CSharp both queries stay empty and Elem_key stays
            // 0.
            if (DebLang == DebuggeeLang.Cpp)
            {
                elem_num_query = "*((unsigned int*)   ((size_t) (" + keyPtr + ") + " + 2 * memsize + ") )"; // Num Tuple elements
                res = "*(size_t*)(" + keyPtr + "+" + memsize + " )";
                Elem_key = pkg.Expr2ulPointer(res);

            }
            else if (DebLang == DebuggeeLang.CSharp) // System.IntPtr.Size = pointer size
            {
                elem_num_query = "*((uint*)(" + keyPtr + " + " + 2 * memsize + "))"; // Num Tuple elements
                res = "*(System.UIntPtr*)(" + keyPtr + "+" + memsize + " )";
                Elem_key = pkg.Expr2ulPointer(res);

            }
            int elem_num = pkg.Expr2Integer(elem_num_query);

            // Stores the array pointer expression in the package, with an empty second part,
            // before any element is drawn.
            pkg.SavePointerAndExpression(res, ""); //remember last ptr in pkg for update procedure in case of huge objects to display 

            // big Tuple dialog? test for force or not
            bool displayOperation = true;
            // Unless forced, more than 100 elements in C#, or more than 1000 in any language, are
            // not read; e.g. 150 elements prompts in C# but is drawn in C++. The prompt offers
            // "Evaluate anyhow" with the name and key.
            if (!forceEvaluation)
            {
                if ((elem_num > 100 && DebLang == DebuggeeLang.CSharp) || (elem_num > 1000))
                {
                    displayOperation = false;
                    string decision = "Warning, evaluation of the variable \"" + sHObjectName + "\"" + "may take several minutes.";
                    decision += "\nNumber of elements to read out: " + elem_num;
                    this.twContent.MessageAndButton(decision, "Evaluate anyhow", sHObjectName, keyPtr);
                }
            }
            if (displayOperation)
            {
                forceEvaluation = false;

                for (int elem_count = 0; elem_count < elem_num; elem_count++)
                {
                    string entry_name = sHObjectName + "[" + elem_count + "]";

                    // Get entry key.
                    string entry_Elem_key_query = "";
                    if (DebLang == DebuggeeLang.Cpp)
                    {
                        entry_Elem_key_query = "*(size_t*)(" + Elem_key + "+" + elem_count * memsize + ")";	// Read value key
                    }
                    else if (DebLang == DebuggeeLang.CSharp)
                    {
                        entry_Elem_key_query = "*(System.UIntPtr*)(" + Elem_key + "+" + elem_count * memsize + ")";	// Read value key
                    }

                    // Get the entries type.
                    string entry_type_query = "";
                    ulong entry_Elem_key = pkg.Expr2ulPointer(entry_Elem_key_query);
                    if (DebLang == DebuggeeLang.Cpp)
                    {
                        entry_type_query = "*(unsigned int*)" + entry_Elem_key;	// Read value's type
                    }
                    else if (DebLang == DebuggeeLang.CSharp)
                    {
                        entry_type_query = "*(uint*)" + entry_Elem_key;	// Read value's type
                    }
                    int entry_type = pkg.Expr2Integer(entry_type_query);

                    // Region/Image entries go to DisplayDB_OBJECT; the whole range from contour to
                    // extended parallel goes to DisplayDB_XLD, which draws only contours and
                    // polygons and labels the rest as unsupported.
                    if (entry_type == 0x499602D5) //hobject region or image  //-var val
                    {
                        this.DisplayDB_OBJECT(entry_Elem_key, entry_name);

                    }
                    else if (entry_type >= 0x499602D7 && entry_type <= 0x499602DB) //hobject contours
                    {
                        this.DisplayDB_XLD(entry_type, entry_Elem_key, entry_name);
                    }
                    else
                    {
                        // Magic2String supplies the type name, or its error text for an unknown
                        // value.
                        this.pkg.Message2Debuggee("Type \"" + this.Magic2String(entry_type) + "\" is not yet supported in tuple view.");
                    }
                    // Progress text such as "no. 3 of 250" is updated for every element.
                    this.twContent.twCoordText.Text = "no. " + (elem_count + 1) + " of " + elem_num;

                    // Repaints at elements 0, 100, 200 and so on so progress shows during long
                    // reads, and once more after the loop for the final state.
                    if (elem_count % 100 == 0)
                    {
                        this.twContent.ForceRepaint();
                    }
                }
                this.twContent.ForceRepaint();
            }
            return VSConstants.S_OK;
        }

        #region DisplayXLD
        /// <summary>
        /// The coordinate data pointer sits at keyPtr + 2*memsize, e.g. key+16 with 8-byte
        /// pointers. Contours and polygons are read into points; any other type shows an
        /// unsupported-type text with an empty polyline. The result is always 0, the value of S_OK.
        /// </summary>
        int DisplayDB_XLD(int magic, ulong keyPtr, string sHObjectName)
        {
            this.HideTupleWindow();

            ulong xldPtr = keyPtr + (ulong)(2 * memsize);
            string Parameter = ("Type:\t\t\t" + Magic2String(magic));
            Point[] points = null;

            if (magic == 0x499602D7) //contour
            {
                points = HContExpr2Points(xldPtr);
                // The point count is appended to the info text shown next to the drawing.
                Parameter += ("\nConsisting of: \t\t" + points.Length + " points.");
            }
            else if (magic == 0x499602D8) //polygon
            {
                points = HPolyExpr2Points(xldPtr);
                Parameter += ("\nConsisting of: \t\t" + points.Length + " points");
            }
            else
            {
                Parameter = "Type of XLD not yet supported: " + Magic2String(magic);
                points = new Point[0];
            }

            Polyline[] pLines = new Polyline[1];
            pLines[0] = new Polyline();
            PointCollection pc = new PointCollection();
            for (int i = 0; i < points.Length; i++)
            {
                // Shifts each point by half a pixel in both axes in place, e.g. (10, 4) becomes
                // (10.5, 4.5), before it goes into the single polyline.
                points[i].X += 0.5;
                points[i].Y += 0.5;
                pc.Add(points[i]);
            }
            pLines[0].Points = pc;

            // One polyline in a one-element array is passed, together with the name and the info
            // text.
            this.twContent.DisplayPolylineArray(sHObjectName, Parameter, pLines);

            return 0; //success
        }

        /// <summary>
        /// xld_Ptr holds a pointer to a contour block: a 32-bit point count at offset 0, a row
        /// array pointer at +memsize and a column array pointer at +2*memsize. Each array is
        /// fetched with one memory read, 8-byte doubles when boolhalconXL is set, else 4-byte
        /// floats. Column becomes X and row becomes Y.
        /// </summary>
        Point[] HContExpr2Points(ulong xld_Ptr)
        {
            string cols = ""; string rows = "";
            if (DebLang == DebuggeeLang.Cpp)
            {
                cols = "*(int*)(*(size_t*)(" + xld_Ptr + "))";
            }
            if (DebLang == DebuggeeLang.CSharp)
            {
                // The trailing ", ac" is a debugger format specifier appended to the C#
                // expressions here and in the other readers.
                cols = "*(Int32*)(*(System.UIntPtr*)(" + xld_Ptr + ")), ac";
            }
            // cols first holds the count query; it is overwritten below with the column pointer
            // expression once num is known.
            int num = pkg.Expr2Integer(cols);

            if (boolhalconXL)
            {
                int imgDataSize = num * 8;  //double double

                if (DebLang == DebuggeeLang.Cpp)
                {
                    rows = "(double*)(*(size_t*)((*(size_t*)(" + xld_Ptr + "))+" + (1 * memsize) + "))";
                }
                if (DebLang == DebuggeeLang.Cpp)
                {
                    cols = "(double*)(*(size_t*)((*(size_t*)(" + xld_Ptr + "))+" + (2 * memsize) + "))";
                }
                if (DebLang == DebuggeeLang.CSharp)
                {
                    rows = "(double*)(*(System.UIntPtr*)((ulong)((*(System.UIntPtr*)" + xld_Ptr + "))+" + (1 * memsize) + ")) , ac";
                }
                if (DebLang == DebuggeeLang.CSharp)
                {
                    cols = "(double*)(*(System.UIntPtr*)((ulong)((*(System.UIntPtr*)" + xld_Ptr + "))+" + (2 * memsize) + ")) , ac";
                }

                byte[] rowsarr = pkg.ReadMemoryBytesAtExpression(rows, (uint)imgDataSize);
                byte[] colsarr = pkg.ReadMemoryBytesAtExpression(cols, (uint)imgDataSize);

                Point[] ret = new Point[num];

                int k = 0;
                // Walks both arrays in 8-byte steps; e.g. num = 3 gives 24 bytes per array and
                // offsets 0, 8 and 16 for points 0 to 2.
                for (int i = 0; i < imgDataSize; i += 8)
                {
                    ret[k].X = BitConverter.ToDouble(colsarr, i);
                    ret[k].Y = BitConverter.ToDouble(rowsarr, i);
                    k++;
                }

                return ret;
            }
            else
            {
                int imgDataSize = num * 4;  //float float

                if (DebLang == DebuggeeLang.Cpp)
                {
                    rows = "(float*)(*(size_t*)((*(size_t*)(" + xld_Ptr + "))+" + (1 * memsize) + "))";
                }
                if (DebLang == DebuggeeLang.Cpp)
                {
                    cols = "(float*)(*(size_t*)((*(size_t*)(" + xld_Ptr + "))+" + (2 * memsize) + "))";
                }
                if (DebLang == DebuggeeLang.CSharp)
                {
                    rows = "(float*)(*(System.UIntPtr*)((ulong)((*(System.UIntPtr*)" + xld_Ptr + "))+" + (1 * memsize) + ")) , ac";
                }
                if (DebLang == DebuggeeLang.CSharp)
                {
                    cols = "(float*)(*(System.UIntPtr*)((ulong)((*(System.UIntPtr*)" + xld_Ptr + "))+" + (2 * memsize) + ")) , ac";
                }

                byte[] rowsarr = pkg.ReadMemoryBytesAtExpression(rows, (uint)imgDataSize);
                byte[] colsarr = pkg.ReadMemoryBytesAtExpression(cols, (uint)imgDataSize);

                Point[] ret = new Point[num];

                int k = 0;
                // Same walk in 4-byte steps; e.g. num = 3 gives 12 bytes and offsets 0, 4 and 8.
                for (int i = 0; i < imgDataSize; i += 4)
                {
                    ret[k].X = BitConverter.ToSingle(colsarr, i);
                    ret[k].Y = BitConverter.ToSingle(rowsarr, i);
                    k++;
                }

                return ret;
            }
        }

        /// <summary>
        /// Reads a polygon as fixed-size blocks. The count is the 32-bit value at the start of the
        /// block xld_Ptr points to, and the data pointer is read 16 bytes (XL) or 8 bytes further
        /// in. numPoints*blocksize bytes are fetched in one read, taking the row at each block
        /// start and the column right after it.
        /// </summary>
        Point[] HPolyExpr2Points(ulong xld_Ptr)
        {
            string num = ""; string ac = ""; 
            int blocksize = 0;
            if (boolhalconXL)
            {
                if (DebLang == DebuggeeLang.Cpp)
                {
                    // With 8-byte pointers the XL block size is 3*16 + 8 = 56 bytes; the non-XL
                    // size below is 3*8 + 8 = 32 bytes.
                    blocksize = (3 * 16) + memsize;//16 = 2(double rows cols) *8byte(double size)  (blocksize of data, pointer to next data block)
                    num = "*(int*)(*(size_t*)(" + xld_Ptr + "))";
                    ac = "*(size_t**)((*(size_t*)(" + xld_Ptr + "))+" + (2 * 8) + ")";//+8 = points to next block (first block endless)
                }
                if (DebLang == DebuggeeLang.CSharp)
                {
                    blocksize = (3 * 16) + memsize;//16 = 2(double rows cols) *8byte(double size)  (blocksize of data, pointer to next data block)
                    num = "*(Int32*)(*(System.UIntPtr*)(" + xld_Ptr + ")), ac";
                    ac = "*(System.UIntPtr**)((*(System.UIntPtr*)(" + xld_Ptr + "))+" + (2 * 8) + "), ac";//+8 = points to next block (first block endless)
                }
            }
            else
            {
                if (DebLang == DebuggeeLang.Cpp)
                {
                    blocksize = (3 * 8) + memsize;//8 = 2(float rows cols) *4byte(float size)  (blocksize of data, pointer to next data block)
                    num = "*(int*)(*(size_t*)(" + xld_Ptr + "))";
                    ac = "*(size_t**)((*(size_t*)(" + xld_Ptr + "))+" + (2 * 4) + ")";//+4 = points to next block (first block endless)
                }
                if (DebLang == DebuggeeLang.CSharp)
                {
                    blocksize = (3 * 8) + memsize;//8 = 2(float rows cols) *4byte(float size)  (blocksize of data, pointer to next data block)
                    num = "*(Int32*)(*(System.UIntPtr*)(" + xld_Ptr + ")), ac";
                    ac = "*(System.UIntPtr**)((ulong)(*(System.UIntPtr*)" + xld_Ptr + ")+" + (2 * 4) + "), ac";//+4 = points to next block (first block endless)
                }
            }

            // Everything below depends on this count: the read size, the array length and the
            // number of loop steps.
            int numPoints = pkg.Expr2Integer(num);
            int tupleSize = numPoints * blocksize;
            byte[] acarr = pkg.ReadMemoryBytesAtExpression(ac, (uint)tupleSize);

            Point[] ret = new Point[numPoints];

            if (boolhalconXL)
            {
                int k = 0;
                // Blocks are visited at i = 0, 56, 112 and so on with XL and 8-byte pointers; the
                // row is read at i and the column at i + 8.
                for (int i = 0; i < tupleSize; i += blocksize)
                {
                    ret[k].Y = BitConverter.ToDouble(acarr, i);
                    ret[k].X = BitConverter.ToDouble(acarr, i + 8);
                    k++;
                }
            }
            else
            {
                int k = 0;
                // Non-XL blocks with 8-byte pointers start at 0, 32, 64 and so on; the row is read
                // at i and the column at i + 4.
                for (int i = 0; i < tupleSize; i += blocksize)
                {
                    ret[k].Y = BitConverter.ToSingle(acarr, i);
                    ret[k].X = BitConverter.ToSingle(acarr, i + 4);
                    k++;
                }
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// Displays a region or image object. A 16-bit channel count at HKey + 4*memsize decides
        /// whether pixels are read. With channels, the image header gives size, pixel kind and up
        /// to three channel pointers. The region's runs are read in every case, and the result is
        /// either the full image or a region bitmap cut to its runs.
        /// </summary>
        private int DisplayDB_OBJECT(ulong HKey, string sHObjectName)
        {  
            this.HideTupleWindow();

            string res = "Type:\t\t\tRegion\\Image";
            string chan_num_query = "";
            if (DebLang == DebuggeeLang.Cpp)
            {
                // With memsize 8 the channel count is read at HKey + 32; 0 means the object has no
                // pixel data.
                chan_num_query = "*((short*)((size_t) (" + HKey + ")+" + 4 * memsize + ") )";  // Num Channels (0==region)
            }
            if (DebLang == DebuggeeLang.Basic)
            {
                chan_num_query = "System.Runtime.InteropServices.Marshal.ReadInt16(CType((" + HKey + "+" + 4 * memsize + "), IntPtr))";
            }
            if (DebLang == DebuggeeLang.CSharp)
            {
                chan_num_query = "*(ushort*)" + (HKey + ((ulong)(4 * memsize)));  // Num Channels (0==region)
            }
            int chan_num = pkg.Expr2Integer(chan_num_query);
            int imgwidth = 0;
            int imgheight = 0;
            ToolWindowService.Hrun[] hruns;

            //imgkind of image and attributes read from image      

            Image iTmp = null;
            try
            {
                // Sized by the channel count, but at most the first three entries are filled; the
                // converters cap their channel count at 3, so later entries are never read.
                string[] pixel_pointer = new string[chan_num];
                // A 2x2 placeholder, so the region path always has a bitmap to pass and dispose
                // even when no image is read.
                Bitmap resImg = new Bitmap(2, 2, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                if (chan_num > 0)
                {

                    string width_query = "";
                    string height_query = "";
                    string kind_query = "";

                    // Get the image kind and size of the image.
                    if (DebLang == DebuggeeLang.Cpp)
                    {
                        // The channel array pointer is at HKey + 3*memsize; through the first
                        // channel's header, kind is at +memsize, width at +5*memsize and height 4
                        // bytes after it, e.g. +8, +40 and +44 with 8-byte pointers.
                        string imgtuple_query = "*(int*)(*(size_t*)(*(size_t*)(" + HKey + "+" + 3 * memsize + "))+";
                        width_query = imgtuple_query + (5 * memsize) + ")";
                        height_query = imgtuple_query + (5 * memsize + 4) + ")";
                        kind_query = imgtuple_query + (1 * memsize) + ")";

                        for (int i = 0; i < chan_num && i < 3; i++)
                        {
                            // Channel i's pixel pointer is read at offset 2*memsize inside the
                            // header that the i-th array entry points to.
                            pixel_pointer[i] = "*(size_t*)((*(size_t*)(*(size_t*)(" + HKey + "+" + 3 * memsize + ") +" + i * memsize + ")) +" + 2 * memsize + ")";
                        }
                    }
                    else if (DebLang == DebuggeeLang.CSharp)
                    {
                        string imgtuple_query = "*(int*)((ulong)*(System.UIntPtr*)(*(System.UIntPtr*)(" + HKey + "+" + 3 * memsize + "))+";
                        width_query = imgtuple_query + (5 * memsize) + "), ac";
                        height_query = imgtuple_query + (5 * memsize + 4) + "), ac";
                        kind_query = imgtuple_query + (1 * memsize) + "), ac";

                        for (int i = 0; i < chan_num && i < 3; i++)
                        {
                            pixel_pointer[i] = "*(System.UIntPtr*)((ulong)((*(System.UIntPtr*)((ulong)(*(System.UIntPtr*)(" + HKey + "+" + 3 * memsize + ")) +" + i * memsize + "))) +" + 2 * memsize + "), ac";
                        }
                    }

                    imgwidth = pkg.Expr2Integer(width_query); //#nCols;
                    imgheight = pkg.Expr2Integer(height_query); //#nRows;
                    int imgkind = pkg.Expr2Integer(kind_query);
                    // The placeholder is released before being replaced by the converted image.
                    resImg.Dispose();
                    resImg = this.ImageExpr2Bitmap(imgwidth, imgheight, imgkind, pixel_pointer);


                    // GetHbitmap allocates a GDI handle; the finally block deletes it even when
                    // building the image source throws.
                    IntPtr hBitmap = resImg.GetHbitmap();
                    try
                    {
                        BitmapSource bitSrcNew = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero,
                            System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(imgwidth, imgheight));

                        // The converted image is placed at offset (0, 0) and kept in iTmp for the
                        // full-domain branch below.
                        iTmp = pkg.ImageSource2Image(bitSrcNew, 0, 0);

                        res = "Type:\t\t\t" + Kind2String(imgkind);
                        res += ("\nNumber of channels:\t" + chan_num.ToString());
                        res += ("\nSize (Width,Height):\t" + imgwidth.ToString() + ", " + imgheight.ToString());

                        // Frozen, so the bitmap source becomes read-only once the image element
                        // has been built from it.
                        bitSrcNew.Freeze();
                    }
                    finally
                    {
                        //delete GDI-Object
                        DeleteObject(hBitmap);
                    }
                }
                // End image section.

                // Start region section.

                string query = "";
                if (DebLang == DebuggeeLang.Cpp)
                {
                    // The region pointer is reached through the pointer at HKey + 2*memsize and
                    // then the pointer memsize bytes into that block.
                    query = "*(size_t*)(*(size_t*)(" + HKey + "+" + 2 * memsize + ")+" + memsize + ")";
                }
                if (DebLang == DebuggeeLang.CSharp)
                {
                    query = "*(System.UIntPtr*)((ulong)(*(System.UIntPtr**)(" + HKey + "+" + 2 * memsize + "))+" + memsize + ")";
                }
                // Stores the region expression with the first pixel pointer expression, or an
                // empty one for a bare region; region_ptr is then taken from pkg.lastRegionPtrAdr,
                // so the save call must come first.
                if (chan_num > 0)
                    pkg.SavePointerAndExpression(query, pixel_pointer[0]);
                else
                    pkg.SavePointerAndExpression(query, "");
                ulong region_ptr = pkg.lastRegionPtrAdr;


                double left;
                double top;
                int rgnNum;
                int maxRow;
                int maxCol;
                bool isFullDomain=true;
                // Produces the runs and their bounding box and decides whether the region covers
                // the whole image.
                GetRegionDataAndDomain(region_ptr, imgwidth, imgheight, out left, out top, out rgnNum, out hruns, out maxRow, out maxCol, out isFullDomain);

                

                // A full domain shows the plain image; a bare region never gets here, because a
                // zero image height always marks the domain as not full.
                if (isFullDomain == true)
                {
                    this.twContent.DisplayImageItem(sHObjectName, res, iTmp);
                }
                else
                {
                    Bitmap resReg;
                    // Otherwise a bitmap covering only the run pixels is built and placed at
                    // (left, top) over the canvas.
                    RegionExpr2Bitmap(region_ptr, out resReg, resImg, left, top, imgwidth, imgheight, chan_num,
                        rgnNum, hruns, maxRow, maxCol);

                    IntPtr hRegBitmap = resReg.GetHbitmap();
                    BitmapSource bitSrc = Imaging.CreateBitmapSourceFromHBitmap(hRegBitmap, IntPtr.Zero,
                        System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(resReg.Width, resReg.Height));
                    // The handle is released right after the WPF copy is made.
                    DeleteObject(hRegBitmap);

                    Image iTmp1 = this.pkg.ImageSource2Image(bitSrc, left, top);

                    res = "Type:\t\t\tRegion  ";
                    res += "\nRegion width:\t\t" + resReg.Width;
                    res += "\nRegion height:\t\t" + resReg.Height;
                    // The canvas is sized to the image only when there is one, so a bare region
                    // keeps the current canvas size.
                    if (chan_num > 0)
                        this.twContent.SetCanvasAndViewboxSize(imgwidth, imgheight);
                    this.twContent.AddImageItem(sHObjectName, res, iTmp1);
                    resReg.Dispose();
                }

                resImg.Dispose();

                return VSConstants.S_OK;
            }

            catch (Exception ex)
            {
                // Any failure while reading or converting is shown to the user and reported as
                // E_FAIL.
                this.pkg.Message2Debuggee(ex.Message);
                return VSConstants.E_FAIL;
            }

        }
        #endregion


        #region unclasssified functions

        /// <summary>
        /// Reads a run-length region and returns its runs, bounding box and a full-domain flag.
        /// Each run has a row l and first and last columns cb and ce. Non-XL runs are three 16-bit
        /// fields in 6 bytes at offsets 0, 2 and 4; XL runs are three 32-bit fields in 12 bytes at
        /// 0, 4 and 8. The run count and runs pointer come from fixed offsets off the region
        /// address.
        /// </summary>
        private void GetRegionDataAndDomain(ulong ulHrlRegion, int iwidth, int iheight, out double left, out double top, out int numRuns,
                                            out ToolWindowService.Hrun[] hruns, out int imaxrow, out int imaxcol,out bool isFullDomain)
        {
            //get runs from region
            string rgnExprNum = "";
            string rgnExprPtr = "";
			uint rgnDataSize = 6;
            int offset = 2;
            int offset2 = 4;

            if (DebLang == DebuggeeLang.Cpp)
            {
                if (boolhalconXL)
                {
                    // XL: the run count is at +8 and the runs pointer past a 16-byte (4-byte
                    // pointers) or 24-byte header plus the XL feature size; non-XL: the count is
                    // at +4 and the pointer at +16 plus the smaller feature size.
                    rgnExprNum = "*(int*)" + (ulHrlRegion + 8);  // Num of runs
                    if (memsize == 4)
                        rgnExprPtr = "*(size_t*)" + (ulHrlRegion + 16 + sizeHRegFeatureXL);	// Read runs data pointer
                    else
                        rgnExprPtr = "*(size_t*)" + (ulHrlRegion + 24 + sizeHRegFeatureXL);	// Read runs data pointer
                    rgnDataSize = 12; //3 4byte for l cb ce
                    offset = 4;
                    offset2 = 8;
                }
                else
                {
                    rgnExprNum = "*(int*)" + (ulHrlRegion + 4);  // Num of runs
                    rgnExprPtr = "*(size_t*)" + (ulHrlRegion + 16 + sizeHRegFeature);	// Read runs data pointer
                }
            }
            else if (DebLang == DebuggeeLang.CSharp)
            {
                if (boolhalconXL)
                {
                    // The C# XL count is evaluated as a 64-bit value; Expr2Integer still delivers
                    // an int.
                    rgnExprNum = "*(long*)" + (ulHrlRegion + 8);  // Num of runs
                    if (memsize == 4)
                        rgnExprPtr = "*(System.UIntPtr*)" + (ulHrlRegion + 16 + sizeHRegFeatureXL);	// Read runs data pointer
                    else
                        rgnExprPtr = "*(System.UIntPtr*)" + (ulHrlRegion + 24 + sizeHRegFeatureXL);	// Read runs data pointer
                    rgnDataSize = 12;//3 4byte for l cb ce
                    offset = 4;
                    offset2 = 8;
                }
                else
                {
                    rgnExprNum = "*(int*)" + (ulHrlRegion + 4);  // Num of runs
                    rgnExprPtr = "*(System.UIntPtr*)" + (ulHrlRegion + 16 + sizeHRegFeature);	// Read runs data pointer
                }
            }
            numRuns = pkg.Expr2Integer(rgnExprNum);

            // Bytes to fetch: e.g. 100 non-XL runs need 600 bytes, 100 XL runs need 1200.
            uint runsDataSize = ((uint)numRuns * rgnDataSize);

            byte[] rgnDataArray = pkg.ReadMemoryBytesAtExpression(rgnExprPtr, runsDataSize);

            // 1000000 is the start value for the minimum search; with zero runs, top and left stay
            // at 1000000 and both maxima stay 0.
            top = 1000000;
            left = 1000000;
            imaxrow = 0;
            imaxcol = 0;
            isFullDomain = true;
            // When the run count is below the image height, some rows have no run and the domain
            // cannot span the whole image; a zero height also counts as not full.
            if(numRuns < iheight || iheight ==0)
                isFullDomain = false;

            // A fresh Hrun is created for each index inside the loop.
            hruns = new ToolWindowService.Hrun[numRuns];

            int j = 0; 
            for (int i = 0; i < numRuns; i++)
            {
                try
                {
                    if (i >= numRuns)
                        this.twContent.OutputStatusInfo("error index");

                    hruns[i] = new ToolWindowService.Hrun();
                    if (boolhalconXL)
                    {
                        // j advances by the run size after each run, so the second non-XL run is
                        // read from bytes 6 to 11.
                        hruns[i].l = BitConverter.ToInt32(rgnDataArray, j);
                        hruns[i].cb = BitConverter.ToInt32(rgnDataArray, j + offset);
                        hruns[i].ce = BitConverter.ToInt32(rgnDataArray, j + offset2);
                    }
                    else
                    {
                        hruns[i].l = BitConverter.ToInt16(rgnDataArray, j);
                        hruns[i].cb = BitConverter.ToInt16(rgnDataArray, j + offset);
                        hruns[i].ce = BitConverter.ToInt16(rgnDataArray, j + offset2);
                    }
                    // Tracks the largest row, the largest end column, the smallest row and the
                    // smallest start column; RegionExpr2Bitmap sizes and offsets its bitmap from
                    // these.
                    if (hruns[i].l > imaxrow)
                        imaxrow = hruns[i].l;
                    if (hruns[i].ce > imaxcol)
                        imaxcol = hruns[i].ce;
                    if (hruns[i].l < top)
                        top = hruns[i].l;
                    if (hruns[i].cb < left)
                        left = hruns[i].cb;

                    // Full stays true only while every run starts at column 0 and, when the width
                    // is known, ends at width - 1; e.g. on a 4x3 image, runs (0,0,3), (1,0,3),
                    // (2,0,3) are full, but (1,0,2) in their place is not.
                    if (isFullDomain == true)
                    {
                        if (hruns[i].cb != 0)
                            isFullDomain = false;
                        if (iwidth != 0 && hruns[i].ce != iwidth - 1)
                            isFullDomain = false;
                    }
                }
                catch (Exception ex)
                {
                    // A failing run is reported and skipped; j still advances, so the following
                    // runs keep their offsets.
                    this.twContent.OutputStatusInfo("error index: " + ex.Message);
                }
                j += (int)rgnDataSize;
            }
        }

        /// <summary>
        /// Paints the runs into a 32bpp ARGB bitmap whose untouched pixels stay 0, fully
        /// transparent. With an image, each run pixel copies the image's color; without one, every
        /// run pixel takes the color from twContent.GetRGBColorAsBytes. A pixel lands at ((row -
        /// top) * stride + (col - left)) in the output buffer.
        /// </summary>
        private unsafe void RegionExpr2Bitmap(ulong ulHrlRegion, out Bitmap myRegionImage, Bitmap myImage, double left, double top,
            int iwidth, int iheight, int nChannels, int numRuns, ToolWindowService.Hrun[] hruns, int imaxrow, int imaxcol)
        {
            int myImageWidth, myImageHeight;
            // With an image the bitmap starts from the image size; a bare region uses its bounding
            // box, e.g. rows 5 to 9 and columns 2 to 11 give 10 x 5.
            if (iwidth != 0 && iheight != 0)
            {
                myImageWidth = iwidth;
                myImageHeight = iheight;
            }
            else
            {
                myImageWidth = imaxcol - (int)left + 1;
                myImageHeight = imaxrow - (int)top + 1;
            }

            // With an image the size is cut by the top-left offset, e.g. a 100x80 image with left
            // 2 and top 5 gives 98x75, so the bitmap spans from (left, top) to the image edge.
            if (nChannels > 0)
            {
                myImageWidth = myImageWidth - (int)left;
                myImageHeight = myImageHeight - (int)top;
            }
            System.Drawing.Imaging.PixelFormat pxF = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            myRegionImage = new Bitmap(myImageWidth, myImageHeight, pxF);

            Rectangle rect = new Rectangle(0, 0, myImageWidth, myImageHeight);
            System.Drawing.Imaging.BitmapData bitmapData1 =
                myRegionImage.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, pxF);

            IntPtr scan01 = bitmapData1.Scan0;

            byte[] cBytes = twContent.GetRGBColorAsBytes();

            // Stride / 4 is the row length in 32-bit pixels, so the buffer holds exactly the
            // locked rows.
            int pixelCount = bitmapData1.Stride / 4 * myRegionImage.Height;

            int[] pixel = new int[pixelCount];

            int myRegionStride = bitmapData1.Stride / 4;

            if (nChannels > 0)
            {
                // The source image is locked in the same 32bpp ARGB format, so each source pixel
                // is 4 bytes with blue first.
                System.Drawing.Imaging.BitmapData bitmapData2 = myImage.LockBits(new Rectangle(0, 0, myImage.Width, myImage.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadWrite, pxF);

                IntPtr scan02 = bitmapData2.Scan0;

                byte* ptr2 = (byte*)scan02.ToPointer();

                for (int i = 0; i < numRuns; i++)
                {
                    // Output row offset; e.g. with top 5 and a stride of 10 pixels, a run at row 7
                    // starts at index 20, and columns 3 and 4 with left 2 go to 21 and 22.
                    int idx = (hruns[i].l - (int)top) * myRegionStride;
                    // The source row is addressed by the absolute run row because the whole image
                    // bitmap is locked, unlike the region bitmap.
                    byte* ptr3 = ptr2 + (hruns[i].l) * bitmapData2.Stride;
                    for (int j = hruns[i].cb; j <= hruns[i].ce; j++)
                    {
                        byte* ptr4 = ptr3 + (4 * j);
                        int index = idx + (j - (int)left);

                        //B,G,R,Alpha (in the bits individually ordered as Alpha,R,G,B)
                        pixel[index] = 255 << 24 | ptr4[2] << 16 | ptr4[1] << 8 | ptr4[0];
                    }
                }
                myImage.UnlockBits(bitmapData2);
            }
            else
            {
                int index;
                //black regions
                for (int i = 0; i < numRuns; i++)
                {
                    int idx = (hruns[i].l - (int)top) * myRegionStride;
                    for (int j = hruns[i].cb; j <= hruns[i].ce; j++)
                    {
                        index = idx + (j - (int)left);
                        // cBytes[0] goes into the red position, cBytes[1] into green and cBytes[2]
                        // into blue, all with alpha 255.
                        pixel[index] = 255 << 24 | cBytes[0] << 16 | cBytes[1] << 8 | cBytes[2];
                    }
                }
            }
            // The whole buffer, including the transparent zeros, is copied into the locked bitmap
            // before it is unlocked.
            System.Runtime.InteropServices.Marshal.Copy(pixel, 0, scan01, pixelCount);

            myRegionImage.UnlockBits(bitmapData1);
        }

        #region TypeConvert

        /// <summary>
        /// Gives names for the object type values read from the first 32 bits of an object; unknown
        /// values return an error text instead of throwing, so callers can print the result
        /// directly.
        /// </summary>
        public string Magic2String(int magicNumber)
        {
            switch (magicNumber)
            {
                case 0x499602D3: return "DB_REGION";
                case 0x499602D4: return "DB_IMAGE";
                case 0x499602D5: return "Region/Image";
                case 0x499602D6: return "DB_TUPLE";
                case 0x499602D7: return "XLD_CONTOUR_ID";
                case 0x499602D8: return "XLD_POLYGON_ID";
                case 0x499602D9: return "XLD_PARALLEL_ID";
                case 0x499602DA: return "XLD_MOD_PARALLEL_ID";
                case 0x499602DB: return "XLD_EXT_PARALLEL_ID";
                default: return "Error in magic number!";
            }
        }

        /// <summary>
        /// Names the pixel kind codes read from the image header for the info text; codes without a
        /// case give "UNKNOWN".
        /// </summary>
        public string Kind2String(int iType)
        {
            switch (iType)
            {
                case 1: return "byte";
                case 0x2: return "int4";
                case 0x4: return "real";
                case 0x8: return "direction";
                case 0x10: return "cyclic";
                case 0x20: return "int1";
                case 0x80: return "complex";
                case 0x200: return "int2";
                case 0x400: return "uint2";
                case 0x1000: return "int8";
                default: return "UNKNOWN";
            }
        }


        /// <summary>
        /// Reads width*height bytes per channel, up to three channels, and keeps a copy of each
        /// real channel in twContent.mImageData. Missing channels reuse channel 0, so a one-channel
        /// image becomes gray with equal red, green and blue. Only the real channels are stored,
        /// but all three arrays go to CopyImageArray2BitmapData.
        /// </summary>
        unsafe Bitmap FASTByteImage2Bitmap(int imagewidth,
                                            int imageheight, int kind, string[] pixel_pointer)
        {

            this.twContent.imgKind = kind;

            int channels = pixel_pointer.Length;
            if (channels > 3)
                channels = 3;

            byte[][] imgdata = new byte[3][];
            this.twContent.mImageData.SetImageAttrib(enImageKind.eIKByte, channels, imageheight, imagewidth, true);
            for (int i = 0; i < channels && i < 3; i++)
            {
                imgdata[i] = this.pkg.ReadMemoryBytesAtExpression(pixel_pointer[i], (uint)(imagewidth * imageheight));
            }
            if(channels<3)
            {
                imgdata[2] = imgdata[0];
                if(channels<2)
                    imgdata[1] = imgdata[0];
            }
            int byteSize = imageheight * imagewidth;
            this.twContent.mImageData.mByteImgData = new byte[channels][];
            for (int j = 0; j < channels; j++)
            {
                this.twContent.mImageData.mByteImgData[j] = new byte[byteSize];
                fixed (byte* ptrImgDataArray = this.twContent.mImageData.mByteImgData[j])
                {
                    IntPtr ptrImgData = (IntPtr)ptrImgDataArray;
                    // Copies the read bytes into the stored array while it is pinned by the fixed
                    // block.
                    Marshal.Copy(imgdata[j], 0, ptrImgData, byteSize);
                }
            }
            Bitmap ret = pkg.CopyImageArray2BitmapData(imgdata, imagewidth, imageheight);
            // References are dropped and a collection forced so the large temporary arrays can be
            // reclaimed before returning.
            imgdata[1] = null;
            imgdata[2] = null;
            imgdata[0] = null;
            GC.Collect();
            return ret;
        }




        /// <summary>
        /// Four-byte signed pixels are read through pkg.ToInt32SwapEndian and stored as uint bit
        /// patterns. They are then scaled linearly to 0..255 with one minimum and maximum over all
        /// channels. Missing channels repeat channel 0.
        /// </summary>
        Bitmap FASTLongImage2Bitmap(int imagewidth,
                                            int imageheight, int kind, string[] pixel_pointer)
        {

            int lsize = 4; //sizeof(long) = 4 Byte
            int channels = pixel_pointer.Length;
            if (channels > 3)
                channels = 3;

            byte[][] imgdata = new byte[3][];
            byte[][] bytedata = new byte[3][];
            int byteSize = imageheight * imagewidth;
            int uintSize = imageheight * imagewidth * lsize;
            int size = byteSize;

            this.twContent.mImageData.SetImageAttrib(enImageKind.eIKInt, channels, imageheight, imagewidth, true);
            this.twContent.mImageData.mUIntImgData = new uint[channels][];

            // The minimum and maximum are shared across all channels, so channels keep their
            // relative brightness after scaling; they are taken over the signed values.
            int min2 = int.MaxValue, max2 = int.MinValue;
            for (int i = 0; i < channels; i++)
            {
                imgdata[i] = this.pkg.ReadMemoryBytesAtExpression(pixel_pointer[i], (uint)(uintSize));
                bytedata[i] = new byte[imagewidth * imageheight];
                this.twContent.mImageData.mUIntImgData[i] = new uint[byteSize]; //(4 Byte signed

                for (int k = 0, j = 0; j < uintSize; k++, j += lsize)
                {
                    // Each value is read at its 4-byte offset, so the loop index k counts pixels
                    // while j counts bytes.
                    int oneInt = this.pkg.ToInt32SwapEndian(imgdata[i], j);
                    this.twContent.mImageData.mUIntImgData[i][k] = (uint)oneInt;
                    if (oneInt < min2)
                        min2 = oneInt;
                    if (oneInt > max2)
                        max2 = oneInt;
                }
            }

            // The maximum is below the minimum only when no pixel was read; equalizing them makes
            // the factor 0.
            if (max2 < min2)
                max2 = min2;
            // The difference is taken in long so a full int range does not overflow; e.g. min -100
            // and max 155 give factor 1. A constant image gets factor 0 and turns black.
            float factor = (max2 > min2) ? 255f / (float)((long)max2 - min2) : 0f;
            for (int i = 0; i < channels; i++)
            {
                for (int u = 0; u < size; u++)
                {
                    // Casting back to int restores the sign before the minimum is subtracted; with
                    // min -100 and factor 1, a pixel of 0 becomes 100.
                    bytedata[i][u] = (byte)(((long)(int)this.twContent.mImageData.mUIntImgData[i][u] - min2) * factor);
                }
            }
            if (channels < 3)
            {
                bytedata[2] = bytedata[0];
            }
            if (channels < 2)
            {
                bytedata[1] = bytedata[0];
            }



            Bitmap ret = pkg.CopyImageArray2BitmapData(bytedata, imagewidth, imageheight);
            imgdata[0] = null;
            imgdata[1] = null;
            imgdata[2] = null;
            bytedata[0] = null;
            bytedata[1] = null;
            bytedata[2] = null;
            GC.Collect();
            return ret;
        }

        /// <summary>
        /// One-byte pixels are stored as uint 0..255, as C# bytes are unsigned, and displayed
        /// without scaling; missing channels repeat channel 0.
        /// </summary>
        Bitmap FASTInt1Image2Bitmap(int imagewidth, int imageheight, int kind, string[] pixel_pointer)
        {

            int channels = pixel_pointer.Length;
            int size = imagewidth * imageheight;

            if (channels > 3) channels = 3;
            int insize = 1;
            int uintSize;  /*C#-Size of the data portion. */
            byte[][] imgdata = new byte[3][];
            byte[][] bytedata = new byte[3][];

            this.twContent.mImageData.SetImageAttrib(enImageKind.eIKInt, channels, imageheight, imagewidth, true);
            this.twContent.mImageData.mUIntImgData = new uint[channels][];

            uintSize = size * insize;

            for (int i = 0; i < channels; i++)
            {
                imgdata[i] = this.pkg.ReadMemoryBytesAtExpression(pixel_pointer[i], (uint)(uintSize));

                // Single-byte pixels are shown unscaled, so the raw read is displayed as it is.
                bytedata[i] = imgdata[i];

                this.twContent.mImageData.mUIntImgData[i] = new uint[size]; //(4 Byte signed
                for (int i3 = 0; i3 < uintSize; i3++)
                {
                    this.twContent.mImageData.mUIntImgData[i][i3] = imgdata[i][i3];
                }
            }

            if (channels < 3)
            {
                bytedata[2] = bytedata[0];
            }
            if (channels < 2)
            {
                bytedata[1] = bytedata[0];
            }



            Bitmap ret_img = pkg.CopyImageArray2BitmapData(bytedata, imagewidth, imageheight);
            imgdata[0] = null;
            imgdata[1] = null;
            imgdata[2] = null;
            bytedata[1] = null;
            bytedata[2] = null;
            bytedata[0] = null;
            GC.Collect();
            return ret_img;
        }


        /// <summary>
        /// Two-byte pixels, used for both the int2 and uint2 kinds, are read through
        /// pkg.ToInt16SwapEndian and handled as unsigned 0..65535. They are scaled with one minimum
        /// and maximum over all channels.
        /// </summary>
        Bitmap FASTInt2Image2Bitmap(int imagewidth, int imageheight, int kind, string[] pixel_pointer)
        {

            int channels = pixel_pointer.Length;
            int size = imagewidth * imageheight;

            if (channels > 3) channels = 3;


            int insize = 2;
            int uintSize;  /*C#-Size of the data portion. */
            byte[][] imgdata = new byte[3][];
            byte[][] bytedata = new byte[3][];

            this.twContent.mImageData.SetImageAttrib(enImageKind.eIKInt, channels, imageheight, imagewidth, true);
            this.twContent.mImageData.mUIntImgData = new uint[channels][];

            uintSize = size * insize;

            ushort min3 = 65535, max3 = 0;

            for (int i = 0; i < channels; i++)
            {
                imgdata[i] = this.pkg.ReadMemoryBytesAtExpression(pixel_pointer[i], (uint)(uintSize));

                bytedata[i] = new byte[size];

                this.twContent.mImageData.mUIntImgData[i] = new uint[size]; //(4 Byte signed 
                for (int k = 0, i3 = 0; i3 < uintSize; k++, i3 += insize)
                {

                    // The ushort cast means a signed value such as -1 is stored and compared as
                    // 65535.
                    ushort temp = (ushort)this.pkg.ToInt16SwapEndian(imgdata[i], i3);
                    this.twContent.mImageData.mUIntImgData[i][k] = temp;
                    if (temp < min3)
                        min3 = temp;
                    if (temp > max3)
                        max3 = temp;
                }
            }

            if (max3 < min3)
                max3 = min3;
            // E.g. min 1000 and max 1255 give factor 1, so 1100 becomes 100; equal extremes give
            // factor 0.
            float factor = (max3 > min3) ? 255f / (max3 - min3) : 0f;
            for (int i = 0; i < channels; i++)
            {
                for (int k = 0; k < size; k++)
                {
                    bytedata[i][k] = (byte)((this.twContent.mImageData.mUIntImgData[i][k] - min3) * factor);
                }
            }
            if (channels < 3)
                bytedata[2] = bytedata[0]; //blue
            if (channels < 2)
                bytedata[1] = bytedata[0]; //green



            Bitmap ret_img = pkg.CopyImageArray2BitmapData(bytedata, imagewidth, imageheight);
            imgdata[0] = null;
            imgdata[1] = null;
            imgdata[2] = null;
            bytedata[1] = null;
            bytedata[2] = null;
            bytedata[0] = null;
            GC.Collect();
            return ret_img;
        }

        /// <summary>
        /// Eight-byte signed pixels are read through pkg.ToInt64SwapEndian, stored as ulong bit
        /// patterns and scaled to 0..255 with one minimum and maximum over all channels.
        /// </summary>
        Bitmap FASTInt8Image2Bitmap(int imagewidth, int imageheight, int kind, string[] pixel_pointer)
        {

            int channels = pixel_pointer.Length;
            int size = imagewidth * imageheight;

            if (channels > 3) channels = 3;
            int insize = 8;
            int uintSize;  /*C#-Size of the data portion. */
            byte[][] imgdata = new byte[3][];
            byte[][] bytedata = new byte[3][];
            this.twContent.mImageData.SetImageAttrib(enImageKind.eIKInt64, channels, imageheight, imagewidth, true);
            this.twContent.mImageData.mUInt64ImgData = new ulong[channels][];

            uintSize = size * insize;

            long min4 = long.MaxValue, max4 = long.MinValue;
            for (int i = 0; i < channels; i++)
            {
                imgdata[i] = this.pkg.ReadMemoryBytesAtExpression(pixel_pointer[i], (uint)(uintSize));
                bytedata[i] = new byte[size];

                this.twContent.mImageData.mUInt64ImgData[i] = new ulong[size]; //(4 Byte signed 

                for (int k = 0, i3 = 0; i3 < uintSize; k++, i3 += insize)
                {
                    long temp = this.pkg.ToInt64SwapEndian(imgdata[i], i3);
                    this.twContent.mImageData.mUInt64ImgData[i][k] = (ulong)temp;
                    if (temp < min4)
                        min4 = temp;
                    if (temp > max4)
                        max4 = temp;
                }
            }
            if (max4 < min4)
                max4 = min4;
            // In the default unchecked arithmetic the long difference may wrap, and the ulong cast
            // restores the true span; e.g. min long.MinValue and max long.MaxValue give 2^64 - 1.
            float factor = (max4 > min4) ? 255f / (float)(ulong)(max4 - min4) : 0f;
            for (int i = 0; i < channels; i++)
            {
                for (int k = 0; k < size; k++)
                {
                    // The same wrap and cast gives each pixel's distance from the minimum as an
                    // unsigned value before scaling.
                    bytedata[i][k] = (byte)((ulong)((long)this.twContent.mImageData.mUInt64ImgData[i][k] - min4) * factor);
                }
            }
            if (channels < 3)
                bytedata[2] = bytedata[0]; //blue
            if (channels < 2)
                bytedata[1] = bytedata[0]; //green

            Bitmap ret_img = pkg.CopyImageArray2BitmapData(bytedata, imagewidth, imageheight);
            imgdata[0] = null;
            imgdata[1] = null;
            imgdata[2] = null;
            bytedata[1] = null;
            bytedata[2] = null;
            bytedata[0] = null;
            GC.Collect();
            return ret_img;
        }


        /// <summary>
        /// Four-byte floats are read with BitConverter.ToSingle in the host byte order and scaled
        /// linearly to 0..255 over all channels.
        /// </summary>
        Bitmap FASTFloatImage2Bitmap(int imagewidth,
                                        int imageheight, int kind, string[] pixel_pointer)
        {
            int channels = pixel_pointer.Length;
            int size = imagewidth * imageheight;
            if (channels > 3)
                channels = 3;

            int floatsize = 4;
            int uintSize; /*C-Size of the data portion. */
            byte[][] imgdata = new byte[3][];
            byte[][] bytedata = new byte[3][];
            this.twContent.mImageData.SetImageAttrib(enImageKind.eIKFloat, channels, imageheight, imagewidth, true);
            this.twContent.mImageData.mFloatImgData = new float[channels][];

            uintSize = imagewidth * imageheight * floatsize;
            int j1 = uintSize / floatsize;

            float min5 = float.MaxValue, max5 = float.MinValue;
            for (int i = 0; i < channels; i++)
            {
                imgdata[i] = this.pkg.ReadMemoryBytesAtExpression(pixel_pointer[i], (uint)(uintSize));
                bytedata[i] = new byte[j1];
                this.twContent.mImageData.mFloatImgData[i] = new float[size]; //(4 Byte signed 

                for (int j = 0; j < j1; j++)
                {
                    float ftemp = BitConverter.ToSingle(imgdata[i], j * floatsize);
                    this.twContent.mImageData.mFloatImgData[i][j] = ftemp;
                    if (ftemp < min5)
                        min5 = ftemp;
                    if (ftemp > max5)
                        max5 = ftemp;
                }
            }
            if (max5 < min5)
                max5 = min5;
            // E.g. min -1 and max 1 give factor 127.5, so 0.0 becomes 127 after the byte cast
            // truncates 127.5.
            float factor = (max5 > min5) ? 255f / (max5 - min5) : 0f;
            for (int i = 0; i < channels; i++)
            {
                for (int j = 0; j < j1; j++)
                {
                    bytedata[i][j] = (byte)((this.twContent.mImageData.mFloatImgData[i][j] - min5) * factor);
                }
            }
            if (channels < 3)
                bytedata[2] = bytedata[0];
            if (channels < 2)
                bytedata[1] = bytedata[0];


            Bitmap ret_img = pkg.CopyImageArray2BitmapData(bytedata, imagewidth, imageheight);
            imgdata[0] = null;
            imgdata[1] = null;
            imgdata[2] = null;
            bytedata[1] = null;
            bytedata[2] = null;
            bytedata[0] = null;
            GC.Collect();
            return ret_img;
        }

        /// <summary>
        /// Picks the converter from the pixel kind, records the kind in twContent, and returns the
        /// bitmap.
        /// </summary>
        Bitmap ImageExpr2Bitmap(int imagewidth, int imageheight, int kind, string[] pixel_pointer)
        {
            this.twContent.imgKind = kind;
            switch (kind)
            {
                // Kinds 1, 8 and 16, which Kind2String names byte, direction and cyclic, are all
                // read as one byte per pixel.
                case 1: //byte
                case 8:
                case 16:
                    return FASTByteImage2Bitmap(imagewidth, imageheight, kind, pixel_pointer);
                case 2://int
                    return FASTLongImage2Bitmap(imagewidth, imageheight, kind, pixel_pointer);
                case 4://real
                    return FASTFloatImage2Bitmap(imagewidth, imageheight, kind, pixel_pointer);
                case 0x20://int1
                    return FASTInt1Image2Bitmap(imagewidth, imageheight, kind, pixel_pointer);
                case 512:// 0x200: //int2
                case 1024: //uint2
                    return FASTInt2Image2Bitmap(imagewidth, imageheight, kind, pixel_pointer);
                case 4096://0x1000: //int8
                    return FASTInt8Image2Bitmap(imagewidth, imageheight, kind, pixel_pointer);
                // Other kinds, such as complex, get a 1x1 bitmap and no pixel memory is read.
                default:
                    Bitmap bWhite = new Bitmap(1, 1);
                    return bWhite;
            }
        }


        /// <summary>
        /// Scales a 32-bit value linearly onto 0..256 and rounds; e.g. 2147483647 gives 128.
        /// </summary>
        byte IntToByte(uint In)
        {
            byte ret = (byte)Math.Round((In / 4294967294d) * 256d);
            return ret;
        }

        /// <summary>
        /// Scales a 16-bit value linearly onto 0..256 and rounds; e.g. 32768 gives 128.
        /// </summary>
        byte Int16ToByte(uint In)
        {
            byte ret = (byte)Math.Round((In / 65536d) * 256d);
            return ret;
        }

        /// <summary>
        /// Scales a 64-bit value linearly onto 0..256; e.g. 2^63 gives 128.
        /// </summary>
        byte Long2Byte(ulong In)
        {
            byte ret = (byte)Math.Round((In / 18446744073709551616d) * 256d);
            return ret;
        }

        /// <summary>
        /// Maps the float range around 0 onto bytes centered at 127; e.g. 0 gives 127 and 3.4E+38
        /// gives 254.
        /// </summary>
        byte Float2Byte(float In)
        {
            double ret = (In / 3.4E+38) * 127d;
            byte ret2 = (byte)Math.Round(ret + 127d);
            return ret2;
        }
        #endregion
        #endregion

        #region helper classes


        /// <summary>
        /// One run of a run-length region. GetRegionDataAndDomain fills it, and RegionExpr2Bitmap
        /// paints columns cb through ce inclusive on row l.
        /// </summary>
        public class Hrun
        {
            public int l;
            public int cb;
            public int ce;
            /// <summary>
            /// All three fields start at 0, so a run whose read failed is a one-pixel run at row 0,
            /// column 0.
            /// </summary>
            public Hrun()
            {
                l = 0;
                cb = 0;
                ce = 0;
            }
        }
        #endregion
        #endregion
    }
}
