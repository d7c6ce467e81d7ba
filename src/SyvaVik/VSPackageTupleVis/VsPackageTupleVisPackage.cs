/*
 * Hooks a Visual Studio package into the debugger so the user can view HALCON image, region, XLD
 * and tuple variables of a paused C++ or C# program in a tool window. Debug events keep the
 * current thread, program and stack frame; a menu command takes the word under the editor cursor
 * and looks it up first among the frame's locals and otherwise as a global expression. Its type is
 * classified by substring matching, and the object's key address or the tuple's string elements
 * are handed to the tool window. Expression helpers parse and evaluate text in the last stored
 * frame and turn the debugger's display strings into integers or pointers. Saved pointer
 * expressions and addresses let repeated inspections skip redrawing when nothing moved, and they
 * are cleared when a run starts or the frame's function changes.
 */
using System;
using EnvDTE;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Debugger = EnvDTE.Debugger;
using System.Globalization;
using Microsoft.VisualStudio.TextManager.Interop;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;
using EnvDTE80;
using EnvDTE90a;
using _StackFrame = EnvDTE90a.StackFrame2;


namespace SyvaVik.VSPackageTupleVis
{
  /// <summary>
  /// This is the class that implements the package exposed by this assembly.
  ///
  /// The minimum requirement for a class to be considered a valid package for Visual Studio
  /// is to implement the IVsPackage interface and register itself with the shell.
  /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
  /// to do it: it derives from the Package class that provides the implementation of the 
  /// IVsPackage interface and uses the registration attributes defined in the framework to
  /// register itself and its components with the shell.
  /// </summary>
  [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
  [ProvideService(typeof(IHTupleVisualizerService),
    ServiceName = "HTupleVisualizerService")]
  [ProvideAutoLoad(UIContextGuids80.SolutionExists)]
  [PackageRegistration(UseManagedResourcesOnly = true)]
  [ProvideMenuResource("Menus.ctmenu", 1)]
  [ProvideToolWindow(typeof(ToolWindowService), Style = VsDockStyle.Tabbed,
      Window = "3ae79031-e1bc-11d0-8f78-00a0c9110057")]
  // This attribute is needed to register the package in VS
  [Guid("ceeff1bf-1aa4-493e-947b-db39ca298a5d")]
  public sealed class VSPackageTupleVisPackage : Package, IDebugEventCallback2, IVsDebuggerEvents
  {
    /// <summary>
    /// Major and minor numbers joined as "12.0" for the version text shown when a loaded HALCON
    /// module has an unsupported version.
    /// </summary>
    const int HLIB_MAJOR_NUM = 12;
    const int HLIB_MINOR_NUM = 0;

    // The Debugger DTE2 Environment
    private DTE2 DTE;

    //last fetched per thread
    private IDebugThread2 lastThread;

    //last fetched per program
    private IDebugProgram2 lastProgram;

    // last fetched per frame
    private IDebugStackFrame2 lastFrame;

    /// <summary>
    /// Name of the function of the last stored frame; InitRun sets it to "-1" so the next LastFrame
    /// assignment always differs from it and resets the saved pointers.
    /// </summary>
    private string lastFrameFunctionName;
    /// <summary>
    /// Name and state of the variable last shown, set by SetLastViewedVariable and cleared by
    /// ResetLastViewedVariable at each run start.
    /// </summary>
    private string lastViewedVariableName;
    private enVariableState lastViewedVariableState;

    /// <summary>
    /// Expression and evaluated address of the region pointer of the shown object;
    /// DetermineVariableChange re-evaluates the expression and compares against the address to
    /// decide whether a redraw is needed.
    /// </summary>
    public string lastRegionPtrExpr;
    public ulong lastRegionPtrAdr;

    /// <summary>
    /// Same pairing as the region pointer, for the pixel data pointer; an empty expression
    /// evaluates to address 0.
    /// </summary>
    public string lastPixelPtrExpr;
    public ulong lastPixelPtrAdr;

    /// <summary>
    /// Cleared at each run start; OnModeChange reads it when the debugger breaks to decide whether
    /// to refresh the stack frame view.
    /// </summary>
    public bool foundLocalVariable;

    /// <summary>
    /// Filled by SetEnvironmentParameters: pointer size in the debuggee, its language, and whether
    /// an XL HALCON module is loaded.
    /// </summary>
    private int memsize;
    private DebuggeeLang DebLang;
    private bool boolhalconXL;

    // My objects
    private HTupleVisualizerService myHTupleVis;
    /// <summary>
    /// Tool window that draws objects and tuples and shows status text; it is looked up again
    /// before each display, and its pkg field is set back to this package from debug events.
    /// </summary>
    private ToolWindowService myToolWindow;
    /// <summary>
    /// Cookie from AdviseDebuggerEvents, needed by Dispose to unadvise the same subscription.
    /// </summary>
    private uint debuggerEventsCookie;

    #region HALCON C Kernel Interface
    /// <summary>
    /// Native call taking a byte buffer and its length and returning a version through the out
    /// parameter; CheckVersionAndLicense treats any nonzero return as a missing license.
    /// </summary>
    [DllImport("hversion.dll", EntryPoint = "HGetBuildVersion")]
    public static extern int HGetBuildVersion(byte[] buf, int len, out int version);
    #endregion

    #region Constructor
    /// <summary>
    /// Constructor
    /// Default constructor of the package.
    /// Inside this method you can place any initialization code that does not require 
    /// any Visual Studio service because at this point the package object is created but 
    /// not sited yet inside Visual Studio environment. The place to do all the other 
    /// initialization is the Initialize method.
    /// </summary>
    public VSPackageTupleVisPackage()
    {
    }
    #endregion

    #region Package Members
    /////////////////////////////////////////////////////////////////////////////
    // Overriden Package Implementation

    /// <summary>
    /// Initialization of the package; this method is called right after the package is sited, so this is the place
    /// where you can put all the initialization code that rely on services provided by VisualStudio.
    /// </summary>
    protected override void Initialize()
    {
      // Add the Tupple Vis service such that other packages can use it
      IServiceContainer container = this as IServiceContainer;
      // The package is only registered as a service container provider when the cast succeeds; the
      // service is promoted (last argument true) so other packages can query it. This instance is
      // separate from the one stored in myHTupleVis below.
      if (container != null)
      {
        container.AddService(typeof(IHTupleVisualizerService), new HTupleVisualizerService(this), true);
      }

      // Services such as the DTE, debugger and menu command service are queried only after the
      // base initialization has sited the package.
      base.Initialize();
      // Get the Visual Studio debugger
      DTE = (DTE2)Package.GetGlobalService(typeof(SDTE));

      // Adjust and register for debugger events
      IVsDebugger dbg = GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger;
      // Registers this object for engine-level debug events, which arrive in Event and supply the
      // thread and program used by GetCurrentStackFrame.
      dbg.AdviseDebugEventCallback(this);
      // The cookie is kept so that Dispose can unadvise these debugger events.
      dbg.AdviseDebuggerEvents(this, out debuggerEventsCookie);

      // Add our command handlers for menu (commands must exist in the .vsct file)

      // Create an instance of the Tupple Visualizer Window
      myHTupleVis = new HTupleVisualizerService(this);

      // Get the tool window object
      myToolWindow = ((ToolWindowService)this.FindToolWindow(typeof(ToolWindowService), 0, true));

      // Both command IDs must match entries in the command table; each maps a menu item to a
      // handler in this class.
      OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
      if (null != mcs)
      {
        // Create the command for the menu item.
        CommandID menuCommandID = new CommandID(GuidList.guidVSPackageTupleVisCmdSet, (int)PkgCmdIDList.cmdidStartVisualizerTool);
        // Command that inspects the word under the cursor (MenuItemCallback forces a redraw).
        MenuCommand menuItem = new MenuCommand(MenuItemCallback, menuCommandID);
        mcs.AddCommand(menuItem);

        // Create the command for the ToolWidow menu item.
        CommandID wndCommandID = new CommandID(GuidList.guidVSPackageTupleVisCmdSet, (int)PkgCmdIDList.cmdidVisualizerTool);
        // Command that only opens the tool window.
        MenuCommand wndItem = new MenuCommand(ShowToolWindow, wndCommandID);
        mcs.AddCommand(wndItem);
      }
      // hide tool window for initial start-up
      myToolWindow.HideTupleWindow();
      // The window is created but hidden at startup, and it is left showing its info text until a
      // variable is inspected.
      myToolWindow.twContent.ShowInfoText();
    } // Initialize()

    /// <summary>
    /// Unsubscribes from both debugger event sources only on explicit disposal and only when the
    /// debugger service is still available.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      IVsDebugger dbg = GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger;
      if (disposing && dbg != null)
      {
        dbg.UnadviseDebuggerEvents(debuggerEventsCookie);
        dbg.UnadviseDebugEventCallback(this);
      }
      base.Dispose(disposing);
    }
    #endregion

    /// <summary>
    /// Resets everything remembered from the previous break so that the first inspection after a
    /// run is treated as changed.
    /// </summary>
    private void InitRun()
    {
      lastFrameFunctionName = "-1";
      ResetLastViewedVariable();
      lastRegionPtrExpr = "";
      lastRegionPtrAdr = 0;
      lastPixelPtrExpr = "";
      lastPixelPtrAdr = 0;
      foundLocalVariable = false;
    }

    /// <summary>
    /// Debugger mode callback: Run clears saved state; Break may refresh the frame view and
    /// re-displays the selected variable; Design refreshes the frame view. Always returns 0.
    /// </summary>
    public int OnModeChange(DBGMODE dbgmodeNew)
    {
      switch (dbgmodeNew)
      {
        case DBGMODE.DBGMODE_Run:
          InitRun();

          break;

        case DBGMODE.DBGMODE_Break:
          // Because && binds tighter than ||, the refresh runs either when the current frame is
          // C#, or whenever no local variable was found, regardless of the frame.
          if (DTE.Debugger.CurrentStackFrame != null && DTE.Debugger.CurrentStackFrame.Language.Equals("C#")
              || !foundLocalVariable)
            myToolWindow.UpdateStackFrame();

          myToolWindow.twContent.DisplaySelectedVariable(false);
          return 0;

        case DBGMODE.DBGMODE_Design:
          myToolWindow.UpdateStackFrame();

          break;
      }
      return 0;
    }

    /// <summary>
    /// Engine event callback that captures the thread, program and current frame; it returns
    /// S_FALSE for every event.
    /// </summary>
    public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread, IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
    {
      EnvDTE.StackFrame sf = DTE.Debugger.CurrentStackFrame;
      // For a C++ frame the thread and program are stored on any event, not only stop events.
      if (sf != null && sf.Language.Equals("C++"))
      {
        lastThread = pThread;
        lastProgram = pProgram;
        myToolWindow.pkg = this;
      }

      // Synchronous and asynchronous stop events carry the program that just stopped.
      if (dwAttrib == (uint)(enum_EVENTATTRIBUTES.EVENT_SYNC_STOP) ||
          dwAttrib == (uint)(enum_EVENTATTRIBUTES.EVENT_ASYNC_STOP))
      {
        lastProgram = pProgram;
        myToolWindow.pkg = this;
      }

      //we only care about breakmode events, e.g. threads, where there is a current stackframe
      if (pThread != null && DTE.Debugger.CurrentStackFrame != null)
      {
        // lastThread must be assigned before GetCurrentStackFrame, which enumerates frames of that
        // thread. Assigning through LastFrame (not the field) lets a change of function reset the
        // saved pointers.
        lastThread = pThread;
        lastProgram = pProgram;

        LastFrame = GetCurrentStackFrame();

        myToolWindow.pkg = this;
      }

      return VSConstants.S_FALSE;
    }

    /// <summary>
    /// Handler for the tool window command; the window is single-instance, and a missing window or
    /// frame throws instead of failing silently.
    /// </summary>
    private void ShowToolWindow(object sender, EventArgs e)
    {
      // Get the instance number 0 of this tool window. This window is single instance so this instance
      // is actually the only one.
      // The last flag is set to true so that if the tool window does not exists it will be created.
      myToolWindow = ((ToolWindowService)this.FindToolWindow(typeof(ToolWindowService), 0, true));
      if ((null == myToolWindow) || (null == myToolWindow.Frame))
      {
        throw new NotSupportedException(Resources.CanNotCreateWindow);
      }
      IVsWindowFrame windowFrame = (IVsWindowFrame)myToolWindow.Frame;
      ErrorHandler.ThrowOnFailure(windowFrame.Show());
    }

    /// <summary>
    ///  Function to translate the selected_text, which cannot be translated to the HALCON type, e.g. pointer, to the selectedText with a valid HALCON type
    /// </summary>
    private string EvaluateTypeOfSelectedText(string selectedText, string sDebLang, out string selectedTextType)
    {
      // For C# the expression is returned unchanged; for C++ a HALCON pointer type is dereferenced
      // repeatedly. Example: "Region" of type "HalconCpp::HRegion *" becomes "*(Region)", whose
      // re-evaluated type "HalconCpp::HRegion" matches no pointer pattern, so recursion stops.
      string magic_expr = selectedText;

      // Find current type, e.g. HRegion *
      selectedTextType = ExprField2String(selectedText, ExprFieldType.eExprFTbstrType);

      if (sDebLang.Equals("C#"))
        return magic_expr;

      if (isHALCONType(selectedTextType, sDebLang, true))
        return EvaluateTypeOfSelectedText("*(" + selectedText + ")", sDebLang, out selectedTextType);

      return magic_expr;
    }

    /// <summary>
    /// Classifies a type string by substring search. For C++ isPointer picks the pattern set with "
    /// *"; any language other than "C++" uses the HalconDotNet names. Since it uses Contains, the
    /// non-pointer C++ check also matches pointer types such as "HalconCpp::HImage *".
    /// </summary>
    private bool isHALCONType(string var, string sDebLang, bool isPointer)
    {
      if (sDebLang.Equals("C++"))
      {
        if (!isPointer)
        {
          if (var.Contains("HalconCpp::HObject") ||
              var.Contains("HalconCpp::HImage") ||
              var.Contains("HalconCpp::HRegion") ||
              var.Contains("HalconCpp::HXLDCont") ||
              var.Contains("HalconCpp::HXLDDistTrans") ||
              var.Contains("HalconCpp::HXLDExtPara") ||
              var.Contains("HalconCpp::HXLDModPara") ||
              var.Contains("HalconCpp::HXLDPara") ||
              var.Contains("HalconCpp::HXLDPoly"))
          {
            return true;
          }
        }
        else
        {
          if (var.Contains("HalconCpp::HObject *") ||
              var.Contains("HalconCpp::HImage *") ||
              var.Contains("HalconCpp::HRegion *") ||
              var.Contains("HalconCpp::HXLDCont *") ||
              var.Contains("HalconCpp::HXLDDistTrans *") ||
              var.Contains("HalconCpp::HXLDExtPara *") ||
              var.Contains("HalconCpp::HXLDModPara *") ||
              var.Contains("HalconCpp::HXLDPara *") ||
              var.Contains("HalconCpp::HXLDPoly *"))
          {
            return true;
          }
        }
      }
      else
      {
        if (var.Contains("HalconDotNet.HObject") ||
            var.Contains("HalconDotNet.HImage") ||
            var.Contains("HalconDotNet.HRegion") ||
            var.Contains("HalconDotNet.HXLD") ||
            var.Contains("HalconDotNet.HXLDCont") ||
            var.Contains("HalconDotNet.HXLDDistTrans") ||
            var.Contains("HalconDotNet.HXLDExtPara") ||
            var.Contains("HalconDotNet.HXLDModPara") ||
            var.Contains("HalconDotNet.HXLDPara") ||
            var.Contains("HalconDotNet.HXLDPoly"))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Stores both expressions and their current addresses; each expression is evaluated in the
    /// last frame, and an empty one yields address 0.
    /// </summary>
    public void SavePointerAndExpression(string regionPtrExpr, string pixelPtrExpr)
    {
      lastRegionPtrExpr = regionPtrExpr;
      lastRegionPtrAdr = this.Expr2ulPointer(regionPtrExpr);

      lastPixelPtrExpr = pixelPtrExpr;
      lastPixelPtrAdr = this.Expr2ulPointer(pixelPtrExpr);
    }

    public void ResetPointerAndExpression()
    {
      lastRegionPtrExpr = "";
      lastRegionPtrAdr = 0;
      lastPixelPtrExpr = "";
      lastPixelPtrAdr = 0;
    }

    /// <summary>
    /// Records the variable shown last and whether it was reached as a global or a local.
    /// </summary>
    public void SetLastViewedVariable(string name, enVariableState var_state)
    {
      lastViewedVariableName = name;
      lastViewedVariableState = var_state;
    }

    public void ResetLastViewedVariable()
    {
      lastViewedVariableName = "";
      lastViewedVariableState = enVariableState.eVSUnknown;
    }

    public string GetLastViewedVariable(out enVariableState var_state)
    {
      var_state = lastViewedVariableState;
      return lastViewedVariableName;
    }

    public enVariableState GetLastViewedVariableState()
    {
      return lastViewedVariableState;
    }

    /// <summary>
    /// Inspects a name that is not among the frame's locals, by evaluating it as an expression in
    /// the current frame. Returns S_OK (0) on success; any failure sets an error code and status
    /// message, and exceptions become -1.
    /// </summary>
    public int InspectVariableGlobal(string variable_name, bool force_update)
    {
      int hret = -1;
      string output_message = "error";
      try
      {
        // store current frame to access locals later
        this.lastFrame = GetCurrentStackFrame();

        // This assigns the field rather than LastFrame, so the function-name comparison and
        // saved-pointer reset in the property setter are not triggered here.
        string expr = variable_name;
        // Check version information of Halcon.dll and Halcon license
        if (CheckVersionAndLicense() == true)
        {
          // Check LastFrame
          if (this.lastFrame == null)
          {
            hret = (int)tools.Hresult.E_FAIL;
            output_message = "Problem in InspectVariable: StackFrame is null";
          }
          else
          {
            // hret starts as success and each failing branch below overwrites it together with the
            // message.
            hret = ((int)tools.Hresult.S_OK);
            // set debugger enviroment parameters
            SetEnvironmentParameters(out memsize, out DebLang, out boolhalconXL);

            string sDebLang = this.GetDebuggerLang();
            // The language of the current frame decides both the type patterns and how HObject
            // keys are read.
            if (!sDebLang.Contains("C++") && !sDebLang.Contains("C#"))
            {
              hret = (int)tools.Hresult.E_FAIL;
              output_message = "The HALCON Variable Inspect supports only the programming language C++ and C#";
            }
            else
            {
              string selectedTextType;
              // selectedText may be a dereferenced form such as "*(p)" for C++ pointers, while
              // expr keeps the original name.
              string selectedText = EvaluateTypeOfSelectedText(expr, sDebLang, out selectedTextType);

              // Check if selected variable is valid type
              if ((!selectedTextType.Contains("Halcon")))
              {
                hret = (int)tools.Hresult.E_FAIL;
                output_message = "The selected type is not a HALCON type";
              }
              else
              {
                // The window is fetched (creating it if needed) and shown before drawing, since
                // the user may have closed it.
                myToolWindow = (ToolWindowService)this.FindToolWindow(typeof(ToolWindowService), 0, true);
                IVsWindowFrame windowFrame = (IVsWindowFrame)myToolWindow.Frame;
                ErrorHandler.ThrowOnFailure(windowFrame.Show());

                /************************************************************/
                /*  Visualize HObject  *****************************************/
                /*************************************************************/

                string ptr_expr = "";
                int iret = 0;
                // .NET HALCON objects expose their key as ".Key"; its value is evaluated as an
                // address and passed to the tool window.
                if (isHALCONType(selectedTextType, "C#", false))
                {
                  ptr_expr = expr + ".Key";
                  ulong addr = this.Expr2ulPointer(ptr_expr);
                  iret = myToolWindow.ShowHObject(addr, expr);
                  if (iret != 0)
                  {
                    hret = (int)tools.Hresult.E_FAIL;
                    output_message = "Unknown, empty or uninitialized variable";
                  }
                }
                else if (isHALCONType(selectedTextType, "C++", false))
                {
                  // For C++ the object is cast to its HObjectBase base and its mKey member read;
                  // the trailing ", d" format specifier asks the debugger for a decimal value,
                  // which Expr2ulPointer parses in its decimal branch.
                  ptr_expr = "(*((HalconCpp::HObjectBase*)(&(" + selectedText + ")))).mKey, d";

                  ulong addr = this.Expr2ulPointer(ptr_expr);
                  SetLastViewedVariable(expr, enVariableState.eVSGlobal);
                  iret = myToolWindow.ShowHObject(addr, selectedText);
                  if (iret != 0)
                  {
                    hret = (int)tools.Hresult.E_FAIL;
                    output_message = "Unknown, empty or uninitialized variable";
                  }
                }
                /************************************************************/
                /*  Visualize HTUPLE  *****************************************/
                /*************************************************************/

                else if ((selectedTextType.Contains("HalconDotNet.HTuple") || (selectedTextType.Contains("HalconCpp::HTuple"))))
                {
                  // For C++ tuples the dereferenced text is evaluated, so a tuple pointer is read
                  // through its target.
                  if (selectedTextType.Contains("HalconCpp::HTuple"))
                    expr = selectedText;

                  string type;
                  string[] sa = myHTupleVis.HTupleVariable2String(expr, out type);
                  // The tuple helper signals an evaluation failure by putting "failed" into its
                  // first element; a null result is shown as an empty tuple.
                  if (sa != null && sa[0].Contains("failed"))
                  {
                    hret = (int)tools.Hresult.E_FAIL;
                    output_message = "Variable  \"" + expr + "\"  expression could not be evaluated";
                  }
                  else
                  {
                    SetLastViewedVariable(expr, enVariableState.eVSGlobal);
                    myToolWindow.ShowHTuple(sa, expr, sa == null ? 0 : sa.Length, type);
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        output_message = ex.Message;
        hret = -1;
      }

      // Output the final message 
      if (hret != ((int)tools.Hresult.S_OK))
      {
        // Outside break mode no expression can be evaluated, so the specific error is replaced by
        // a hint to start debugging.
        if (DTE.Debugger.CurrentMode != EnvDTE.dbgDebugMode.dbgBreakMode)
        {
          output_message = "Not in debug mode. Please start debugging first.";
          this.DisplayMessage(output_message, false);
        }
        else
        {
          this.DisplayMessage(output_message, false);
        }
      }
      else
      {
        this.DisplayMessage("Ready", true);
      }
      return hret;
    }

    /// <summary>
    /// Main inspection entry: looks the name up among the current frame's locals and falls back to
    /// InspectVariableGlobal. Without force_update nothing is redrawn when the saved pointers still
    /// hold the same addresses.
    /// </summary>
    public void InspectVariable(string variable_name, bool force_update)
    {
      int hret = -1;
      string output_message = "error";
      try
      {
        string expr = variable_name;
        // Filled only when a local with exactly this name exists in the current frame.
        EnvDTE.Expression usedLocal;

        // Search for local variable in stack frame
        if (!GetLocalVariableFromStackFrame(expr, out usedLocal))
        {
          // check upon variable change if we could not find it locally, it still may be global
          if (!DetermineVariableChange(variable_name) && !force_update)
          {
            // Unchanged and not forced: the displayed content stays as it is and no status message
            // is written.
            return;
          }
          // global Variable
          if (0 == InspectVariableGlobal(variable_name, force_update))
          {
            // On global success the local-variable list selection is cleared, since the shown
            // variable is not one of its entries.
            myToolWindow.twContent.lbVariables.UnselectAll();
          }
          return;
        }

        // Here the force flag is tested first, so a forced inspection does not re-evaluate (and
        // re-save) the stored pointers, unlike the global path above where DetermineVariableChange
        // always runs.
        if (!force_update && !DetermineVariableChange(variable_name))
          return;

        // Check version and license only for local variables
        if (CheckVersionAndLicense() == true)
        {
          // Check LastFrame
          if (this.LastFrame == null)
          {
            hret = (int)tools.Hresult.E_FAIL;
            output_message = "Problem in InspectVariable: StackFrame is null";
          }
          else
          {
            hret = ((int)tools.Hresult.S_OK);
            // set debugger enviroment parameters
            SetEnvironmentParameters(out memsize, out DebLang, out boolhalconXL);

            string sDebLang = this.GetDebuggerLang();
            if (!sDebLang.Contains("C++") && !sDebLang.Contains("C#"))
            {
              hret = (int)tools.Hresult.E_FAIL;
              output_message = "The HALCON Variable Inspect supports only the programming language C++ and C#";
            }
            else
            {
              // Halcon variable : Name = "Region" {...}; Value = "0x001c3fb0 {...}"; 	Type = HalconCpp::HRegion *
              // Halcon variable : Name = "Image"  {...}; Value = "0x001b4ba8 {...}"; 	Type = HalconCpp::HImage * 
              // Halcon variable : Name = "Contour"{...}; Value = "0x001b4bd8 {...}";	Type = HalconCpp::HXLDCont *

              // check local variable
              string selectedTextType = usedLocal.Type;
              // The chain of member types built by LocalExpression2String, used for classification
              // instead of the declared type alone, so types deriving from HObjectBase are
              // recognized.
              string selectedText = LocalExpression2String(usedLocal);

              if (!selectedText.Contains("HObjectBase") && !selectedText.Contains("Halcon"))
              {
                hret = (int)tools.Hresult.E_FAIL;
                output_message = "The selected type is not a HALCON type";
              }
              else
              {
                myToolWindow = (ToolWindowService)this.FindToolWindow(typeof(ToolWindowService), 0, true);
                IVsWindowFrame windowFrame = (IVsWindowFrame)myToolWindow.Frame;
                ErrorHandler.ThrowOnFailure(windowFrame.Show());

                /************************************************************/
                /*  Visualize HObject  *****************************************/
                /*************************************************************/

                string ptr_expr = "";
                int iret = 0;
                // Both checks run on the concatenated type chain, so a match anywhere in the chain
                // selects the branch.
                if (isHALCONType(selectedText, "C#", false))
                {
                  ptr_expr = expr + ".Key";
                  ulong addr = this.Expr2ulPointer(ptr_expr);
                  iret = myToolWindow.ShowHObject(addr, expr);
                  if (iret != 0)
                  {
                    hret = (int)tools.Hresult.E_FAIL;
                    output_message = "Unknown, empty or uninitialized variable";
                    myToolWindow.twContent.ClearWindow();
                  }
                }
                else if (isHALCONType(selectedText, "C++", false))
                {
                  // Strips one "*" per level from the declared type, e.g. "HalconCpp::HImage *"
                  // turns "Image" into "*(Image)".
                  expr = DereferenceVariable(expr, sDebLang, selectedTextType);
                  ptr_expr = "(*((HalconCpp::HObjectBase*)(&(" + expr + ")))).mKey, d";
                  ulong addr = this.Expr2ulPointer(ptr_expr);
                  // An address of 0 means the key could not be read; throwing routes to the catch
                  // below, which sets E_FAIL and reuses the same text as the status message.
                  if (addr == 0)
                  {
                    hret = (int)tools.Hresult.E_FAIL;
                    output_message = "Unknown, empty or uninitialized variable";
                    myToolWindow.twContent.ClearWindow();
                    throw new Exception(output_message);
                  }
                  iret = myToolWindow.ShowHObject(addr, selectedTextType);
                  if (iret != 0)
                  {
                    hret = (int)tools.Hresult.E_FAIL;
                    output_message = "Unknown, empty or uninitialized variable";
                    myToolWindow.twContent.ClearWindow();
                    throw new Exception(output_message);
                  }
                }
                /************************************************************/
                /*  Visualize HTUPLE  *****************************************/
                /*************************************************************/

                else if ((selectedText.Contains("HalconDotNet.HTuple") || (selectedText.Contains("HalconCpp::HTuple"))))
                {
                  // The tuple expression is dereferenced the same way as objects so a tuple
                  // pointer shows its contents.
                  expr = DereferenceVariable(expr, sDebLang, selectedTextType);

                  string type;
                  string[] sa = myHTupleVis.HTupleVariable2String(expr, out type);
                  int saLength;
                  if (sa == null)
                    saLength = 0;
                  else
                    saLength = sa.Length;

                  // On failure the first element is replaced with "none" and the window is told
                  // the tuple has length 0, clearing the previous tuple view.
                  if (sa != null && sa[0].Contains("failed"))
                  {
                    sa[0] = "none";
                    hret = (int)tools.Hresult.E_FAIL;
                    myToolWindow.ShowHTuple(sa, expr, 0, type);
                    output_message = "Variable  \"" + expr + "\"  expression could not be evaluated";
                  }
                  else
                  {
                    myToolWindow.ShowHTuple(sa, expr, saLength, type);
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        output_message = ex.Message;
        hret = (int)tools.Hresult.E_FAIL;
      }

      // Output the final message 
      if (hret != ((int)tools.Hresult.S_OK))
      {
        if (DTE.Debugger.CurrentMode != EnvDTE.dbgDebugMode.dbgBreakMode)
        {
          output_message = "Not in debug mode. Please start debugging first.";
          this.DisplayMessage(output_message, false);
        }
        else
        {
          this.DisplayMessage(output_message, false);
        }
      }
      else
      {
        this.DisplayMessage("Ready", true);
      }
    }

    /// <summary>
    /// Returns true when there is nothing saved yet, or when either saved expression now evaluates
    /// to a different address. Example: region expression saved at 0x1000 now evaluating to 0x2000
    /// returns true and re-saves both addresses for the next comparison.
    /// </summary>
    private bool DetermineVariableChange(string variable_name)
    {
      bool change_region_ptr = true;
      bool change_pixel_ptr = true;

      // Find out if the variable has changed since the last check, return if not
      if (lastRegionPtrExpr != "" || lastPixelPtrExpr != "")
      {
        ulong act_region_ptr = this.Expr2ulPointer(lastRegionPtrExpr);
        change_region_ptr = !(lastRegionPtrAdr == act_region_ptr);

        ulong act_pixel_ptr = this.Expr2ulPointer(lastPixelPtrExpr);
        change_pixel_ptr = !(lastPixelPtrAdr == act_pixel_ptr);

        // save state for next comparison
        if (change_region_ptr || change_pixel_ptr)
        {
          // Re-evaluates and stores both expressions so the next call compares against the current
          // addresses.
          this.SavePointerAndExpression(lastRegionPtrExpr, lastPixelPtrExpr);
        }
      }
      if (change_region_ptr || change_pixel_ptr)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Exact, case-sensitive name match against the current frame's locals; the first match wins.
    /// Requires a current stack frame, since its locals are read directly.
    /// </summary>
    private bool GetLocalVariableFromStackFrame(string variable_name, out EnvDTE.Expression usedLocal)
    {
      usedLocal = null;
      _StackFrame currentFrame = (_StackFrame)this.DTE.Debugger.CurrentStackFrame;
      EnvDTE.Expressions locals = currentFrame.Locals;
      foreach (EnvDTE.Expression l in locals)
      {
        if (l.Name == variable_name)
        {
          usedLocal = l;
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Recurses once per "*" in the type, removing the last star each time. Example: type "T **"
    /// and text "p" give "*(*(p))". A star at index 0 is not treated as a pointer marker.
    /// </summary>
    private string DereferenceVariable(string selected_text, string deb_lang, string object_type)
    {
      //if last character is *  -> dereference
      int star_idx = object_type.LastIndexOf('*');
      if (star_idx > 0)
      {
        //dereference variable
        return DereferenceVariable("*(" + selected_text + ")", deb_lang, object_type.Remove(star_idx, 1));
      }
      return selected_text;
    }

    /// <summary>
    /// Replaces full_expr with the type of each visited expression and walks all data members
    /// recursively, stopping once the text contains "HObjectBase"; depth is passed along but not
    /// changed.
    /// </summary>
    private void RecLocalExpression2String(EnvDTE.Expression expr, ref int depth, ref string full_expr)
    {
      if (full_expr.Contains("HObjectBase")) return;
      full_expr = expr.Type;
      foreach (EnvDTE.Expression var in expr.DataMembers)
      {
        if ((var.Value == "0" && var.Type.ToString() == "System.IntPtr"))
          full_expr = full_expr + expr.Type;
        else
          RecLocalExpression2String(var, ref depth, ref full_expr);
      }
    }

    /// <summary>
    /// Appends the type of the expression, then stops at a negative depth, at "HObjectBase" or
    /// "::std", or at a zero IntPtr. Otherwise it decrements depth and descends into only the first
    /// data member, whose index in the EnvDTE collection is 1.
    /// </summary>
    private void RecLocalExpression2DetectHalconVars(EnvDTE.Expression expr, ref int depth, ref string full_expr)
    {
      full_expr = full_expr + expr.Type;
      if (depth < 0 || full_expr.Contains("HObjectBase") || full_expr.Contains("::std"))
        return;

      //if Type = System.IntPtr?
      if ((expr.Value == "0" && expr.Type.ToString() == "System.IntPtr"))
      {
        full_expr = full_expr + expr.Type;
        return;
      }

      depth -= 1;
      if (expr.DataMembers.Count > 0)
      {
        //only follow first member, FAST!
        EnvDTE.Expression var = expr.DataMembers.Item(1);
        full_expr = full_expr + " ";
        RecLocalExpression2DetectHalconVars(var, ref depth, ref full_expr);
      }
    }

    /// <summary>
    /// Wrapper that always returns true; the result is the text accumulated in full_expr.
    /// </summary>
    private bool LocalExpression2String2DetectHalconVars(EnvDTE.Expression expr, ref int depth, ref string full_expr)
    {
      RecLocalExpression2DetectHalconVars(expr, ref depth, ref full_expr);
      return true;
    }

    /// <summary>
    /// Returns the space-separated types along the first-member chain of a local. With the starting
    /// depth of 10 at most twelve type names are appended, because the depth check happens after
    /// appending and depth reaches -1 after eleven steps.
    /// </summary>
    public string LocalExpression2String(EnvDTE.Expression variable)
    {
      string magic_expr = "";
      int depth_max = 10;
      this.LocalExpression2String2DetectHalconVars(variable, ref depth_max, ref magic_expr);
      return magic_expr;
    }
    /// <summary>
    /// Writes to the tool window's status area; only_status is not used here.
    /// </summary>
    private void DisplayMessage(string msg, bool only_status)
    {
      myToolWindow.twContent.OutputStatusInfo(msg);
    }

    /// <summary>
    /// Menu command handler: inspects the word under the cursor with a forced redraw and reports
    /// success or the error in the status area.
    /// </summary>
    private void MenuItemCallback(object sender, EventArgs e)
    {
      int hret = (int)tools.Hresult.E_FAIL;
      string output_message = "error";
      try
      {
        string selectedText = this.MousePos2Word();
        this.InspectVariable(selectedText, true);
        hret = (int)tools.Hresult.S_OK;
      }
      catch (Exception ex)
      {
        output_message = ex.Message;
        hret = (int)tools.Hresult.E_FAIL;
      }

      if (hret == ((int)tools.Hresult.E_FAIL))
      {
        if (DTE.Debugger.CurrentMode != EnvDTE.dbgDebugMode.dbgBreakMode)
        {
          output_message = "Not in debug mode. Please start debugging first.";
          this.DisplayMessage(output_message, false);
        }
        else
        {
          this.DisplayMessage(output_message, false);
        }
      }
      else
      {
        this.DisplayMessage("Ready", true);
      }
    }

    /// <summary>
    /// Returns the selected text of the focused editor view, or when nothing is selected, the word
    /// at the start of the selection (the caret). Errors are written to the output pane and
    /// whatever text was read so far, possibly empty, is returned.
    /// </summary>
    private string MousePos2Word()
    {
      string str = "";
      try
      {
        IVsTextManager textMgr = (IVsTextManager)GetService(typeof(SVsTextManager));
        IVsTextView lpTextView;
        // Get active Editor View
        textMgr.GetActiveView(1, null, out lpTextView);
        // User may have marked some text
        lpTextView.GetSelectedText(out str);
        // If not, find we word under cursor
        if (str.Length == 0)
        {
          //current selection
          int iBeginLine, iEndLine, iBeginIndex, iEndIndex;
          // Only the begin line and index are used to locate the word.
          lpTextView.GetSelection(out iBeginLine, out iBeginIndex, out iEndLine, out iEndIndex);

          TextSpan[] ptsWordExtent = new TextSpan[1];
          // Fills the single span with the extent of the word at that position, which is then read
          // back as text.
          lpTextView.GetWordExtent(iBeginLine, iBeginIndex, (uint)WORDEXTFLAGS.WORDEXT_CURRENT, ptsWordExtent);
          lpTextView.GetTextStream(ptsWordExtent[0].iStartLine
            , ptsWordExtent[0].iStartIndex
            , ptsWordExtent[0].iEndLine
            , ptsWordExtent[0].iEndIndex, out str);
        }
      }
      catch (Exception ex)
      {
        this.Message2Debuggee("Exception in \"mousePos2Word\": " + ex.Message);
      }

      return str;
    }

    /// <summary>
    /// Program captured from debug events; SetEnvironmentParameters, CheckVersionAndLicense and
    /// ReadMemoryBytesAtExpression enumerate its modules or read its memory.
    /// </summary>
    public IDebugProgram2 LastProgram
    {
      get { return this.lastProgram; }
      set { this.lastProgram = value; }
    }

    public IDebugStackFrame2 LastFrame
    {
      get { return this.lastFrame; }
      // Stores the frame and compares its function name with the previous one; a new function
      // clears the saved pointers and refreshes the tool window's frame view. A null frame
      // compares as the empty name.
      set
      {
        this.lastFrame = value;

        string sFnName = "";
        if (value != null)
          value.GetName(out sFnName);

        if (sFnName != lastFrameFunctionName)
        {
          this.lastFrameFunctionName = sFnName;
          this.ResetPointerAndExpression();
          myToolWindow.UpdateStackFrame();
        }
      }
    }

    //returns debugee language
    public string GetDebuggerLang()
    {
      // Reads the language of the current DTE frame, e.g. "C++" or "C#", which the callers compare
      // as text; requires a current frame.
      return DTE.Debugger.CurrentStackFrame.Language;
    }

    //get locals from current stackframe
    public Expressions GetLocals()
    {
      // Returns null outside break mode, when there is no current frame.
      if (DTE.Debugger.CurrentStackFrame != null)
      {
        _StackFrame currentFrame = (_StackFrame)this.DTE.Debugger.CurrentStackFrame;
        EnvDTE.Expressions locals = currentFrame.Locals;
        return locals;
      }
      return null;
    }

    /// <summary>
    /// Write a message to the General pane of the Visual Studio output window
    /// </summary>
    /// <param name="message"></param>
    private void OutputMessageToDebuggee(string message)
    {
      // Creates the General pane (visible, not cleared with the solution) if needed, brings it to
      // front and appends the text without adding a line break.
      IVsOutputWindow outWindow = Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;

      // Generate output via pane 'General'
      Guid guid = VSConstants.OutputWindowPaneGuid.GeneralPane_guid;
      IVsOutputWindowPane pane;
      outWindow.CreatePane(ref guid, "General", 1, 0);
      outWindow.GetPane(ref guid, out pane);
      pane.Activate();
      pane.OutputString(message);
    }

    /// <summary>
    /// Same as OutputMessageToDebuggee with a trailing newline, so each message gets its own line.
    /// </summary>
    private void OutputMessageToDebuggeeCR(string message)
    {
      this.OutputMessageToDebuggee(message + "\n");
    }

    private void PDBGHeader()
    {
    }

    /// <summary>
    /// Help function to post a message to the Output Debugee pane prefixed with an underscore
    /// </summary>
    public void ProfMessage2Debuggee(string message)
    {
      // if the message is empty, post a placeholder so that the prefix is printed
      if (message.Length <= 0) message = "NO MESSAGE";

      // The prefix marks these lines in the output pane apart from plain messages.
      this.PDBGHeader();
      this.OutputMessageToDebuggeeCR("_" + message);
    }

    public void DebugMessage2Debuggee(string message)
    {
      this.OutputMessageToDebuggeeCR(message);
    }

    /// <summary>
    /// Help function to post a simple message to the Output Debugee pane
    /// </summary>
    public void Message2Debuggee(string message)
    {
      this.OutputMessageToDebuggeeCR(message);
    }

    public void SaveMessureTime(string name_function, long time)
    {
    }

    /// <summary>
    /// Convert a debugger expression representing an integer into its value
    /// </summary>
    /// <param name="magic_expr">Input expression</param>
    /// <returns>Output value</returns>
    public int Expr2Integer(string magic_expr)
    {
      // Returns -1 for an empty expression or any failure; otherwise parses the displayed value.
      // Example: "0x10" drops the first two characters and parses "10" as hex, giving 16; "8"
      // parses as decimal 8.
      if (magic_expr == "")
        return -1;

      int p = 0;
      string magic_result = "";
      try
      {
        magic_result = this.ExprField2String(magic_expr, ExprFieldType.eExprFTbstrValue);

        // string with a HexDecimal sign
        if (magic_result.Length > 1 && magic_result.Substring(1, 1) == "x")
        {
          p = int.Parse(magic_result.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }
        // decimal number
        else
        {
          p = int.Parse(magic_result, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
      }
      catch (Exception Ex)
      {
        if (p == 0)
          this.Message2Debuggee("Unknown, empty or uninitialized variable");
        else
        {
          this.Message2Debuggee("Exception in \"iExpr2Integer\": " + Ex.Message);
          p = -1;
        }
        // Whatever the branch above, a failed parse or evaluation ends with -1.
        p = -1;
      }
      return p;
    }

    /// <summary>
    /// Defaults are 8 bytes, C++ and no XL build; when a frame exists the pointer size is queried
    /// in the debuggee in its own language. If that query fails memsize becomes -1. Always returns
    /// S_FALSE.
    /// </summary>
    public int SetEnvironmentParameters(out int memsize, out DebuggeeLang DebLang, out bool boolhalconXL)
    {
      memsize = 8;
      DebLang = DebuggeeLang.Cpp;
      boolhalconXL = false;

      IDebugStackFrame2 fr = GetCurrentStackFrame();
      if (fr != null)
      {
        string lang = this.GetDebuggerLang();

        if (lang.Equals("C++"))
        {
          DebLang = DebuggeeLang.Cpp;
          memsize = Expr2Integer("sizeof(Hlong*)");
        }
        if (lang.Equals("C#"))
        {
          DebLang = DebuggeeLang.CSharp;
          memsize = Expr2Integer("System.IntPtr.Size");
        }
        if (lang.Equals("Basic"))
        {
          DebLang = DebuggeeLang.Basic;
          memsize = Expr2Integer("System.IntPtr.Size");
        }
        IEnumDebugModules2 loadedDLLs;
        // Every loaded module of the stored program is fetched in one call; the out value of Next
        // is not used, the loop relies on the count.
        LastProgram.EnumModules(out loadedDLLs);
        uint uintCntDLLs;
        loadedDLLs.GetCount(out uintCntDLLs);
        IDebugModule2[] debugModules = new IDebugModule2[uintCntDLLs];
        uint nDebugMod = 0;
        loadedDLLs.Next(uintCntDLLs, debugModules, ref nDebugMod);

        MODULE_INFO[] moduleInfos = new MODULE_INFO[1];
        for (int i = 0; i < uintCntDLLs; i++)
        {
          debugModules[i].GetInfo(enum_MODULE_INFO_FIELDS.MIF_NAME, moduleInfos);
          // Either of the two XL module names switches the flag on; it is never switched back
          // within the loop.
          if ((moduleInfos[0].m_bstrName == "halcondotnetxl.dll") ||
              (moduleInfos[0].m_bstrName == "halconcppxl.dll"))
            boolhalconXL = true;
        }
      }
      return VSConstants.S_FALSE;
    }

    /// <summary>
    /// Returns the child at the given zero-based position of a property. Example: index 2 skips two
    /// children and takes the third. If no enumerator is produced, the default-valued struct is
    /// returned.
    /// </summary>
    public DEBUG_PROPERTY_INFO GetChildPropertyAt(int index, DEBUG_PROPERTY_INFO debugPropertyInfo)
    {
      DEBUG_PROPERTY_INFO[] childProps = new DEBUG_PROPERTY_INFO[1];

      // Enumerate the children.
      IEnumDebugPropertyInfo2 debugChildPropEnum;
      // it is important to pass the correct guid param cause otherwise all childs are enummerated!
      System.Guid guidFilter = System.Guid.Empty;
      // Children are enumerated with radix 10 and a 10000 ms timeout, with value, raw value and
      // attribute fields.
      debugPropertyInfo.pProperty.EnumChildren(
        enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB |
        enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_RAW,
        10,
        ref guidFilter,
        enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_CHILD_ALL,
        null, 10000, out debugChildPropEnum);

      // Get the children.
      if (debugChildPropEnum != null)
      {
        uint count;
        debugChildPropEnum.GetCount(out count);
        debugChildPropEnum.Skip((uint)index);
        uint cElt;
        debugChildPropEnum.Next(1, childProps, out cElt);
      }
      return childProps[0];
    }

    /// <summary>
    /// Convert a debugger expression representing an pointer into its value
    /// The magic_expr must be of UInt32/64.
    /// </summary>
    /// <param name="magic_expr">Input expression</param>
    /// <returns>Output value</returns>
    public ulong Expr2ulPointer(string magic_expr)
    {
      // Returns 0 for an empty expression and on failure. The debugger's display text is parsed as
      // hex when its second character is "x", else as decimal.
      if (magic_expr == "")
        return 0;

      ulong p = 0;
      string magic_result = "";
      try
      {
        magic_result = this.ExprField2String(magic_expr, ExprFieldType.eExprFTbstrValue);

        // string with a HexDecimal sign
        if (magic_result.Length > 1 && magic_result.Substring(1, 1) == "x")
        {
          // Example: "0x001c3fb0 {...}" becomes "001c3fb0 {...}"; the brace sits at index 9, and
          // cutting at idx - 1 also drops the space, leaving "001c3fb0" for the hex parse.
          magic_result = magic_result.Substring(2);
          if (magic_result.Contains("{"))
          {
            int idx = magic_result.IndexOf("{");
            magic_result = magic_result.Substring(0, idx - 1);
          }
          p = ulong.Parse(magic_result, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        // decimal number
        else
        {
          // Braces around a decimal display, as in "{42}", are removed before parsing, giving 42.
          magic_result = magic_result.Replace("{", "");
          magic_result = magic_result.Replace("}", "");
          p = ulong.Parse(magic_result, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
      }
      catch (Exception Ex)
      {
        if (p == 0)
          this.Message2Debuggee("Unknown, empty or uninitialized variable: " + Ex.ToString());
        else
        {
          this.Message2Debuggee("Exception in \"ulexpr2Pointer\": " + magic_result + "\n");
          p = 0;
        }
      }
      return p;
    }

    /// <summary>
    /// Convert a debugger expression into its name or value or type ... ect
    /// </summary>
    /// <param name="magic_expr">Input expression</param>
    /// <returns>Output value</returns>
    public string ExprField2String(string magic_expr, ExprFieldType field)
    {
      // Parses the text in the context of LastFrame with radix 10, evaluates it synchronously with
      // a 1000 ms timeout, and returns the requested field of the result. Any exception, including
      // a missing frame, yields an empty string.
      string magic_result;
      try
      {
        IDebugExpressionContext2 exprContext;
        this.LastFrame.GetExpressionContext(out exprContext);

        IDebugExpression2 expr1;
        string errorStr;
        uint errorCode;
        exprContext.ParseText(magic_expr, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out expr1,
      out errorStr, out errorCode);

        IDebugProperty2 debugProperty = null;
        // Function names evaluate to their addresses and evaluation raises no debug events.
        enum_EVALFLAGS eeval = enum_EVALFLAGS.EVAL_FUNCTION_AS_ADDRESS | enum_EVALFLAGS.EVAL_NOEVENTS;
        expr1.EvaluateSync(eeval, 1000, null, out debugProperty);

        DEBUG_PROPERTY_INFO[] debugPropertyInfo = new DEBUG_PROPERTY_INFO[1];

        debugProperty.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ALL, 0, 1000, null, 0, debugPropertyInfo);
        switch (field)
        {
          case ExprFieldType.eExprFTbstrFullName:
            magic_result = debugPropertyInfo[0].bstrFullName;
            break;

          case ExprFieldType.eExprFTbstrName:
            magic_result = debugPropertyInfo[0].bstrName;
            break;

          case ExprFieldType.eExprFTbstrType:
            magic_result = debugPropertyInfo[0].bstrType;
            break;

          case ExprFieldType.eExprFTbstrValue:
            magic_result = debugPropertyInfo[0].bstrValue;
            break;

          default:
            magic_result = "";
            break;
        }
      }
      catch (Exception Ex)
      {
        this.Message2Debuggee("Exception in \"ulexpr2Pointer\": " + Ex.Message);
        magic_result = "";
      }
      return magic_result;
    }

    /// <summary>
    /// Like ExprField2String but returns the property itself, evaluated with no side effects.
    /// Returns null when parsing or evaluation fails; a failed property info query is only reported
    /// and the property is still returned.
    /// </summary>
    public IDebugProperty2 Expr2IDebugproperty2(string Ptr_expr)
    {
      IDebugExpressionContext2 exprContext;
      LastFrame.GetExpressionContext(out exprContext);

      IDebugExpression2 expr1;
      string errorStr;
      uint errorCode;
      exprContext.ParseText(Ptr_expr, enum_PARSEFLAGS.PARSE_EXPRESSION, 10,
        out expr1, out errorStr, out errorCode);

      IDebugProperty2 debugProperty = null;
      if (expr1 == null || expr1.EvaluateSync(enum_EVALFLAGS.EVAL_NOSIDEEFFECTS, 1000, null, out debugProperty) != (int)tools.Hresult.S_OK)
      {
        this.Message2Debuggee("Failed to evaluate expression.");
        return null;
      }
      DEBUG_PROPERTY_INFO[] propInfo = new DEBUG_PROPERTY_INFO[1];
      if (debugProperty.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ALL, 0, 1000, null, 0, propInfo) != (int)tools.Hresult.S_OK)
        this.Message2Debuggee("Failed to evaluate expression.");
      return debugProperty;
    }

    //Convert string array "[x;y;z ...]" to real array {x,y,z, ...}
    public string[] String2StrArray(string sContent)
    {
      //cut "[" and "]"
      sContent = sContent.Substring(1, sContent.Length - 2);
      // Example: "[1;2;3]" loses its first and last characters and splits to {"1","2","3"}. The
      // input needs at least two characters.
      string[] outArray = sContent.Split(';');
      return outArray;
    }

    /// <summary>
    /// Builds the value with byte startindex as the least significant, e.g. bytes {0x34, 0x12} give
    /// 0x1234 = 4660.
    /// </summary>
    public short ToInt16SwapEndian(byte[] value, int startindex)
    {
      //0x67D0 => 0xD067 = -25484
      short us = (short)((value[startindex + 1] << 8) + value[startindex]);
      return us;
    }

    /// <summary>
    /// Same little-endian composition over four bytes, e.g. {0x01, 0x00, 0x00, 0x00} gives 1.
    /// </summary>
    public int ToInt32SwapEndian(byte[] value, int startindex)
    {
      //0x67D0 => 0xD067 = -25484
      int us = (((((value[startindex + 3] << 8) + value[startindex + 2]) << 8) + value[startindex + 1]) << 8) + value[startindex];
      return us;
    }

    /// <summary>
    /// Eight-byte version; the first byte is widened to Int64 before shifting so the high bytes are
    /// kept.
    /// </summary>
    public Int64 ToInt64SwapEndian(byte[] value, int startindex)
    {
      //0x67D0 => 0xD067 = -25484
      Int64 us = ((((((((((((((Int64)value[startindex + 7] << 8) + value[startindex + 6]) << 8) + value[startindex + 5]) << 8) + value[startindex + 4]) << 8) + value[startindex + 3]) << 8) + value[startindex + 2]) << 8) + value[startindex + 1]) << 8) + value[startindex];
      return us;
    }

    /// <summary>
    /// Builds an opaque 32-bit ARGB bitmap from three row-major planes (matrix[0] red, [1] green,
    /// [2] blue), each width * height bytes long. The caller owns and must dispose the returned
    /// bitmap.
    /// </summary>
    public Bitmap CopyImageArray2BitmapData(byte[][] matrix, int image_width, int image_height)

    {
      // The bitmap memory is locked for writing, filled from an int array, and then unlocked.
      Bitmap im = new Bitmap(image_width, image_height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

      System.Drawing.Rectangle rec = new System.Drawing.Rectangle(0, 0, image_width, image_height);
      System.Drawing.Imaging.BitmapData bitmapData = im.LockBits(rec,
                    System.Drawing.Imaging.ImageLockMode.ReadWrite,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      // Stride is in bytes, so dividing by 4 gives pixels per stored row, and nElem covers every
      // row including any padding.
      IntPtr pNative = bitmapData.Scan0;

      //copy to array
      int nElem = bitmapData.Stride * image_height / 4;
      int[] destArray = new int[nElem];

      //we could copy it directly if data has no offset at the end of each row (stride > image width)

      if (bitmapData.Stride / 4 == image_width)
      {
        for (int i = 0; i < image_height * image_width; i++)
        {
          destArray[i] = 0xFF << 24 |
                          matrix[0][i] << 16 |
                          matrix[1][i] << 8 |
                          matrix[2][i];
        }
      }
      else
      {
        for (int i_h = 0; i_h < image_height; i_h++)
        {
          // Each row starts at its stride offset in the destination while the source index
          // advances by the image width; e.g. if Stride were 16 bytes for a width of 3, row 1
          // would start at int 4 and read source pixels 3..5.
          int i = i_h * bitmapData.Stride / 4;
          int imin = i_h * image_width;
          int imax = imin + image_width;
          while (imin < imax)
          {
            destArray[i] = 0xFF << 24 |
                             matrix[0][imin] << 16 |
                              matrix[1][imin] << 8 |
                              matrix[2][imin];
            i++;
            imin++;
          }
        }
      }

      // Copies all nElem ints, padding included, into the locked bitmap memory; the bits must be
      // unlocked afterwards for the bitmap to be usable.
      System.Runtime.InteropServices.Marshal.Copy(destArray, 0,
                                                                  pNative, nElem);
      destArray = null;
      GC.Collect();
      im.UnlockBits(bitmapData);
      return im;
    }

    /// <summary>
    /// Reads nBytes of debuggee memory at the location of the evaluated expression. If no memory
    /// context is found, the expression is retried with a "(ulong)" cast; if that also fails, null
    /// is returned.
    /// </summary>
    public byte[] ReadMemoryBytesAtExpression(string sdebugPropertyExpr, uint nBytes)
    {
      byte[] pbytes = new byte[nBytes];
      IDebugProperty2 debugProperty;
      IDebugMemoryContext2 context;
      IDebugMemoryBytes2 memoryBytes;

      // Memory is read through the stored program, so LastProgram must be set.
      LastProgram.GetMemoryBytes(out memoryBytes);
      uint nbytesRead, unReadable = 0;

      debugProperty = Expr2IDebugproperty2(sdebugPropertyExpr);
      if (debugProperty == null || debugProperty.GetMemoryContext(out context) != (int)tools.Hresult.S_OK)
      {
        debugProperty = Expr2IDebugproperty2("(ulong)" + sdebugPropertyExpr);
        if (debugProperty == null || debugProperty.GetMemoryContext(out context) != (int)tools.Hresult.S_OK)
        {
          return null;
        }
      }

      memoryBytes.ReadAt(context, nBytes, pbytes, out nbytesRead, ref unReadable);
      return pbytes;
    }

    // Get the license for Halcon
    public bool CheckVersionAndLicense()
    {
      // Returns false without a stored program, and false with a message box when a HALCON module
      // has an unsupported version or the native check fails. If none of the four module names is
      // loaded, the loop finds nothing and the result is true.
      IDebugStackFrame2 fr = GetCurrentStackFrame();
      if (LastProgram == null)
        return false;
      IEnumDebugModules2 loadedDLLs;
      LastProgram.EnumModules(out loadedDLLs);
      uint uintCntDLLs;
      loadedDLLs.GetCount(out uintCntDLLs);
      IDebugModule2[] debugModules = new IDebugModule2[uintCntDLLs];
      uint nDebugMod = 0;
      loadedDLLs.Next(uintCntDLLs, debugModules, ref nDebugMod);
      MODULE_INFO[] moduleInfos = new MODULE_INFO[1];

      for (int i = 0; i < uintCntDLLs; i++)
      {
        debugModules[i].GetInfo(enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS | enum_MODULE_INFO_FIELDS.MIF_NAME |
            enum_MODULE_INFO_FIELDS.MIF_VERSION | enum_MODULE_INFO_FIELDS.MIF_SIZE, moduleInfos);

        // Only the .NET and C HALCON modules, normal or XL, are checked.
        if (moduleInfos[0].m_bstrName == "halcondotnetxl.dll" ||
            moduleInfos[0].m_bstrName == "halcondotnet.dll" ||
            moduleInfos[0].m_bstrName == "halconxl.dll" ||
            moduleInfos[0].m_bstrName == "halcon.dll")
        {
          //3rd  item Major.minor.serial
          string PathVersion = moduleInfos[0].m_bstrVersion;

          //Add license manager
          string sHALCON_MAJOR_MINORVersion = HLIB_MAJOR_NUM + "." + HLIB_MINOR_NUM;

          // N.M.xx is the version number. N.M are the migor and minor numbers of the HALCON library
          double Version = double.Parse(sHALCON_MAJOR_MINORVersion);
          // Only the first two characters of the module version are parsed; e.g. "12.0.2" gives
          // 12, which lies in the accepted range of 12 to 14.
          double Version2 = double.Parse(PathVersion.Substring(0, 2));
          string strLocVersion;
          if (Version2 < 12 || Version2 > 14)
          {
            strLocVersion = "Error: Incompatible HALCON Version. Only HALCON Version " + sHALCON_MAJOR_MINORVersion + " is supported.";
            System.Windows.Forms.MessageBox.Show(strLocVersion);
            return false;
          }
          else
          {
            // The module's load address (as bytes) and size are passed to the native version
            // function.
            ulong remote_base_address = moduleInfos[0].m_addrLoadAddress;
            UInt32 memory_size = moduleInfos[0].m_dwSize;
            int major;
            int retm1 = HGetBuildVersion(BitConverter.GetBytes(remote_base_address),
                                   (int)memory_size, out major);
            int minor;
            int retm2 = HGetBuildVersion(BitConverter.GetBytes(remote_base_address),
                                   (int)memory_size, out minor);

            // Either nonzero return counts as a failed check.
            int retm = retm1 | retm2;
            if (retm != 0)
            {
              string strLoc = "Error: Unable to find HALCON development license.";
              System.Windows.Forms.MessageBox.Show(strLoc);
              return false;
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Maps the DTE's current frame to the engine frame of lastThread. The frames are enumerated
    /// from the top; a Depth of 1 skips nothing and takes the top frame, Depth 3 skips two. Returns
    /// null, with a message, when no thread was captured or the debugger is not in break mode.
    /// </summary>
    public IDebugStackFrame2 GetCurrentStackFrame()
    {
      if (lastThread != null && DTE.Debugger.CurrentStackFrame != null)
      {
        IEnumDebugFrameInfo2 frameInfo;
        this.lastThread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_FRAME, 0, out frameInfo);
        frameInfo.Reset();
        frameInfo.Skip(((_StackFrame)(DTE.Debugger.CurrentStackFrame)).Depth - 1);
        FRAMEINFO[] frInfo = new FRAMEINFO[1];
        uint elemCount = 0;
        frameInfo.Next(1, frInfo, ref elemCount);
        return frInfo[0].m_pFrame;
      }
      this.Message2Debuggee("Problem in \"GetCurrentStackFrame\": lastThread or DTE.Debuger.CurrentStackFrame is null!");
      return null;
    }

    //we have to use Blips because we have to assign a ImageSource
    public System.Windows.Controls.Image ImageSource2Image(ImageSource imgSource, double marginLeft, double marginTop)
    {
      // Wraps the source in a WPF Image pinned to the top left and offset by the given margins.
      System.Windows.Controls.Image img = new System.Windows.Controls.Image();
      img.Source = imgSource;
      img.Margin = new System.Windows.Thickness(marginLeft, marginTop, 0, 0);
      img.VerticalAlignment = System.Windows.VerticalAlignment.Top;
      img.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      return img;
    }
  }
}
