/*
 * Maps a source document path to a path under a target folder, keeping the document's folder
 * relative to a source root as extra subfolders. The constructor turns a null root into "" and
 * normalizes both roots to forward slashes with no trailing separator, which the prefix test in
 * GetSubfolderToCreate relies on.
 */
using System;
using System.Collections.Generic;

namespace Telsavia.RevitTaskPlugins {
  using System;
  using System.IO;
  using System.Security.Cryptography;
  using Autodesk.Revit.DB;
  using Autodesk.Revit.UI;
  using Clarity.SysUtils;

  class TargetFileConverter {
    Action<string, bool> _logF;
    internal string SourceFolder { get; }
    internal string TargetFolder { get; }
    internal bool IncludeExtraSubfolders { get; }
    public TargetFileConverter(string sourceFolder, string targetFolder, Action<string, bool> log, bool includeExtraSubFolders = true) {
      if(sourceFolder is null) SourceFolder = "";
      else SourceFolder = sourceFolder.TrimEnd(new char[] { '/', '\\' }).Replace('\\', '/');

      if(targetFolder is null) TargetFolder = "";
      else TargetFolder = targetFolder.TrimEnd(new char[] { '/', '\\' }).Replace('\\', '/');

      IncludeExtraSubfolders = includeExtraSubFolders;

      _logF = log;

    }

    /// <summary>
    /// With source root "C:/Models", document "C:\Models\A\B\x.rvt" and target "D:/Out", subFolder
    /// becomes "A/B" and the result is "D:/Out/A/B/x.rvt".
    /// </summary>
    internal string ConvertFilePath(string docFullName, ref string subFolder) {
      subFolder = GetSubfolderToCreate(docFullName);
      var convertedFileName = Path.Combine(TargetFolder, subFolder, Path.GetFileName(docFullName)).Replace('\\', '/');
      return convertedFileName;
    }

    private string GetSubfolderToCreate(string fullPathOfSourceFile) {
      if(!IncludeExtraSubfolders) return "";
      string sourcePath = SourceFolder;
      string sourceFolder = fullPathOfSourceFile.PathGetDirectoryNameLongPath().Replace('\\', '/');
      // The root is stripped only at a folder boundary. "C:/Models2" is not shortened by the root
      // "C:/Models", while "C:/Models/A" becomes "/A" and then "A".
      if(sourceFolder.StartsWith(sourcePath, StringComparison.OrdinalIgnoreCase) && (sourceFolder.Length == sourcePath.Length || sourceFolder[sourcePath.Length] == '/')) sourceFolder = sourceFolder.Remove(0, sourcePath.Length);

      _logF?.Invoke($"Converted TARGET Base folder '{sourcePath}' to subfolder: '{sourceFolder}'", false);
      return sourceFolder.Trim(new char[] { '/', '\\' });
    }
  }
}
