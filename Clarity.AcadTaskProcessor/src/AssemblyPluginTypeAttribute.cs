/*
 * Assembly-level attribute that stores a plug-in type string and checks it, ignoring case, against
 * "autocad" or "revit". The parameterless form stores an empty string, so both checks then return
 * false.
 */
using System;

[System.AttributeUsage(System.AttributeTargets.Assembly)]
class AssemblyPluginTypeAttribute : System.Attribute
{
    string plugInType;
    public AssemblyPluginTypeAttribute() : this(string.Empty)
    {
        
    }
    public AssemblyPluginTypeAttribute(string txt)
    {
        plugInType = txt;
    }

    public bool IsAutoCAD()
    {
        return plugInType.ToLower() == "autocad";
    }

    public bool IsRevit()
    {
        return plugInType.ToLower() == "revit";
    }
}
