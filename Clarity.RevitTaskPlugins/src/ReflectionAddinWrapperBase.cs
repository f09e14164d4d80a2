using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Clarity.SysUtils;
using System;

namespace Telsavia.RevitTaskPlugins;

/// <summary>
/// The ReflectionAddin*Wrapper classes expose a set of common operations that Tools use when
/// working with the addins (Exporting, Loading, Getting settings, etc.).
/// </summary>
internal abstract class ReflectionAddinWrapperBase
{
  #region Addin specific members
  public abstract string AssemblyName { get; }
  public abstract string AssemblyNameBackup { get; }
  #endregion Addin specific members

  public bool IsValid { get { return _reflectAsm != null; } }

  public string Directory { get { return System.IO.Path.GetDirectoryName(_reflectAsm.Location); } }
  public string TemplateDirectory { get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_reflectAsm.Location), @"Resources"); } }
  public string Name { get { return _reflectAsm.GetName().Name; } }
  public string FullName { get { return _reflectAsm.GetName().FullName; } }

  protected Assembly _reflectAsm;
  protected ITaskLogger _logger;
  protected Document _doc;


  public ReflectionAddinWrapperBase(Document doc, ITaskLogger logger)
  {
    _reflectAsm = null;
    _doc = doc;
    _logger = logger;
    initialize();
  }
  private void initialize()
  {
    _reflectAsm = getAssembly();
  }
  #region Helpers (Private)
  /// <summary>
  /// Gets the Assembly for the exporter, either from GlobalSettings, it's current directory, one level higher, or, preferredly the installed location.
  /// </summary>
  /// <returns></returns>
  private Assembly getAssembly()
  {
    Assembly reflectAsm = ReflectionUtils.getAssembly(AssemblyName, _doc);
    if (null == reflectAsm && !string.IsNullOrEmpty(AssemblyNameBackup))
    {
      reflectAsm = ReflectionUtils.getAssembly(AssemblyNameBackup, _doc);
    }
    if (AssemblyName == "AIT.Common.App" && reflectAsm != null)
    {
      var assyName = reflectAsm.GetReferencedAssemblies().FirstOrDefault(a => a.Name == "AIT.COBie.App");
      if (assyName != null)
      {
        return System.Reflection.Assembly.Load(assyName);
      }
    }

    if (null == reflectAsm)
    {
      throw new ApplicationException("The " + AssemblyName + " exporter is not installed on task server: " + Environment.MachineName + " or the task addin is not enabled for all users.");
    }

    return reflectAsm;
  }

  #endregion

}
