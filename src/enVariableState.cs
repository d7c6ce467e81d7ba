/// <summary>
/// Codes for a variable's scope, with -1 for unknown, and for the debuggee's language.
/// </summary>
public enum enVariableState
{
    eVSUnknown = -1,
    eVSLocal =  0  ,
    eVSGlobal=  1
};


public enum DebuggeeLang
{
    Cpp ,
    Basic ,
    CSharp
}
