/*
 * Reflection helpers for the running AppDomain and for Revit add-ins, plus AssociateXml, which
 * writes XML describing a Revit document. The add-in lookups walk the LoadedApplications of a
 * UIApplication or UIDocument and match each add-in assembly's AssemblyTitleAttribute, either
 * exactly or by substring. The other helpers check loaded assembly names, file versions and types,
 * or turn assemblies, objects and types into log text through a caller-supplied Action<string>. In
 * AssociateXml, CreateDocumentXML and CreateViewSheetXMLDoc both build a Document root with
 * ProjectInfo, Views and Links children, and both finish by calling createLinkXML. The
 * CreateViewSheetXML overloads check their input, then save that document to a file.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Stateless static helpers. Each lookup rescans the loaded assemblies or add-ins on every
    /// call.
    /// </summary>
    internal class ReflectionUtils
    {
        internal static bool IsAssemblyFileVersionAtLeast(string assemblyName, Version minVersion, out Version foundVersion)
        {
            foundVersion = null;
            // The name comparison here is case-sensitive, unlike IsTypeAvailableInAssembly. If
            // several loaded assemblies share the name, the first one found is used.
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
            if(asm != null)
            {
                string fileName = asm.Location;
                // Location is empty for assemblies that were not loaded from a file, such as those
                // loaded from a byte array. These return false with foundVersion still null.
                if(!string.IsNullOrEmpty(fileName))
                {
                    System.Diagnostics.FileVersionInfo version = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileName);
                    // If the FileVersion string is missing or not purely numeric dotted parts,
                    // TryParse fails, sets foundVersion to null, and the method returns false.
                    if (!Version.TryParse(version.FileVersion, out foundVersion))
                    {
                        return false;
                    }
                    return foundVersion >= minVersion;
                }
            }
            return false;
        }

        /// <summary>
        /// given assembly name (no extension) and the full type name within the assembly, check to see if that type is 
        /// allowed to be loaded in the app domain.
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <param name="typeFullName"></param>
        /// <returns></returns>
        public static bool IsTypeAvailableInAssembly(string assemblyName, string typeFullName)
        {
            // Matches the simple assembly name ignoring case, then asks that assembly for the type
            // by full name. The overload used returns null, rather than throwing, when the type is
            // absent. An assembly that is not loaded gives false.
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => 
                    a.GetName().Name.Equals(assemblyName,StringComparison.OrdinalIgnoreCase));
            if (asm == null)
                return false;
            return asm.GetType(typeFullName) != null;
        }

        /// <summary>
        /// Returns the assembly of the first loaded add-in whose title equals titleIn exactly, with
        /// case significant. Otherwise it returns the first add-in whose title contains titleIn, or
        /// null. Example: with titles "Batch Export Tools" then "Export" and titleIn "Export", the
        /// first is kept as a fallback, but the second is returned as the exact match. logFunc is
        /// not called.
        /// </summary>
        public static Assembly getAssembly(string titleIn, Application app, Action<string> logFunc = null)
        {
            UIApplication uiApp = new UIApplication(app);
            Assembly partialMatch = null;
            foreach (IExternalApplication addIn in uiApp.LoadedApplications)
            {
                Assembly asm = addIn.GetType().Assembly;
                AssemblyTitleAttribute mostRecentAssemblyTitle = null;

                if (asm != null)
                {
                    mostRecentAssemblyTitle = asm.GetCustomAttribute(typeof(AssemblyTitleAttribute)) as AssemblyTitleAttribute;
                }

                if (mostRecentAssemblyTitle != null && mostRecentAssemblyTitle.Title == titleIn)
                {
                    return asm;
                }
                else if (partialMatch == null && mostRecentAssemblyTitle != null && mostRecentAssemblyTitle.Title.Contains(titleIn))
                {
                    partialMatch = asm;
                }

            }

            return partialMatch;
        }


        /// <summary>
        /// Same search as the Application overload, but both sides are upper-cased, so "export"
        /// matches a title of "Export". The add-ins come from the document's UI application.
        /// </summary>
        public static Assembly getAssembly(string titleIn, Document doc)
        {
            UIDocument uiDoc = new UIDocument(doc);
            Assembly partialMatch = null;
            foreach (IExternalApplication addIn in uiDoc.Application.LoadedApplications)
            {
                Assembly asm = addIn.GetType().Assembly;
                AssemblyTitleAttribute mostRecentAssemblyTitle = null;
                
                if(asm != null)
                {
                    mostRecentAssemblyTitle = asm.GetCustomAttribute(typeof(AssemblyTitleAttribute)) as AssemblyTitleAttribute;
                }

                if (mostRecentAssemblyTitle != null && mostRecentAssemblyTitle.Title.ToUpper() == titleIn.ToUpper())
                {
                    return asm;
                }
                else if (partialMatch == null && mostRecentAssemblyTitle != null && mostRecentAssemblyTitle.Title.ToUpper().Contains(titleIn.ToUpper()))
                {
                    partialMatch = asm;
                }

            }

            return partialMatch;
        }

        /// <summary>
        /// Returns true if any loaded assembly's simple name contains the substring, ignoring case
        /// via ToUpper. The guard is needed because Contains("") is true for every string, so an
        /// empty argument would always report true.
        /// </summary>
        public static bool IsDomainLoadedAssembly(string asmNameSubString)
        {
            if (string.IsNullOrEmpty(asmNameSubString))
            {
                throw new ArgumentException("Assembly Name Substring may not be null/empty");
            }
            string nameUpper = asmNameSubString.ToUpper();
            Assembly[] allAsms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly asm in allAsms)
            {
                AssemblyName asmName = asm.GetName();
                if (asmName.Name.ToUpper().Contains(nameUpper))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a text report: the domain name, then a separator line before each assembly's
        /// block and one more after the last. N assemblies therefore give N+1 separator lines.
        /// </summary>
        public static string GetDomainLoadedData(AppDomain d)
        {
            string retStr = "\r\n" + d.FriendlyName + "\r\n\r\nLoaded Assemblies:\r\n";
            foreach (Assembly asm in d.GetAssemblies())
            {
                retStr += "+++++++++++++++++++++++++++++++++++++++++\r\n";
                retStr += GetAssemblyData(asm);
            }
            retStr += "+++++++++++++++++++++++++++++++++++++++++\r\n";
            return retStr;
        }


        /// <summary>
        /// Multi-line tab-separated description of one assembly: full name, CodeBase path,
        /// reflection-only flag, trust, host context, GAC flag, then each referenced assembly's
        /// full name on its own indented line.
        /// </summary>
        public static string GetAssemblyData(Assembly a)
        {
            string retStr = "Name:\t\t" + a.FullName + "\r\n";
            retStr += "Path:\t\t" + a.GetName().CodeBase + "\r\n";
            retStr += "Refl Only:\t" + a.ReflectionOnly.ToString() + "\r\n";
            retStr += "Full Trust:\t" + a.IsFullyTrusted.ToString() + "\r\n";
            retStr += "Context:\t" + a.HostContext.ToString() + "\r\n";
            retStr += "GAC:\t\t" + a.GlobalAssemblyCache + "\r\n";
            retStr += "\r\nReferenced Assemblies:\r\n";
            foreach (AssemblyName asmName in a.GetReferencedAssemblies())
            {
                retStr += "\t" + asmName.FullName + "\r\n";
            }
            return retStr;
        }

        /// <summary>
        ///     Returns the first matching 'addin' object, of the given name.  Does not require 
        ///     title assembly to be loaded.  Name may be invariant (ie. SmartCutAndStitch.Revit.addin)
        /// </summary>
        /// <param name="titleIn"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static object getExternalApp(string titleIn, Document doc)
        {
            // Unlike getAssembly, this returns the add-in object itself, and it returns on the
            // first add-in whose title equals or contains titleIn, in LoadedApplications order. An
            // earlier partial match therefore beats a later exact one. Example: titles "Batch
            // Export Tools" then "Export" with titleIn "Export" return the first add-in. Matching
            // is case-sensitive.
            UIDocument uiDoc = new UIDocument(doc);
            foreach (IExternalApplication addIn in uiDoc.Application.LoadedApplications)
            {
                Assembly asm = addIn.GetType().Assembly;
                AssemblyTitleAttribute mostRecentAssemblyTitle = null;
                if (asm != null)
                {
                    mostRecentAssemblyTitle = asm.GetCustomAttribute(typeof(AssemblyTitleAttribute)) as AssemblyTitleAttribute;
                }

                if (mostRecentAssemblyTitle != null && mostRecentAssemblyTitle.Title == titleIn)
                {
                    return addIn;
                }
                else if (mostRecentAssemblyTitle != null && mostRecentAssemblyTitle.Title.Contains(titleIn))
                {
                    return addIn;
                }
            }

            return null;
        }

        /// <summary>
        /// Same first-hit, case-sensitive exact-or-substring rule as the Document overload, but it
        /// reaches the add-ins through a UIApplication built from the Application.
        /// </summary>
        public static object getExternalApp(string titleIn, Application app)
        {
            UIApplication uiApp = new UIApplication(app);
            foreach (IExternalApplication addIn in uiApp.LoadedApplications)
            {
                Assembly asm = addIn.GetType().Assembly;
                AssemblyTitleAttribute mostRecentAssemblyTitle = null; 

                if(asm != null)
                {
                    mostRecentAssemblyTitle = asm.GetCustomAttribute(typeof(AssemblyTitleAttribute)) as AssemblyTitleAttribute;
                }

                if (mostRecentAssemblyTitle != null && mostRecentAssemblyTitle.Title == titleIn)
                {
                    return addIn;
                }
                else if (mostRecentAssemblyTitle != null && mostRecentAssemblyTitle.Title.Contains(titleIn))
                {
                    return addIn;
                }
            }
            return null;
        }

        /// <summary>
        /// A missing file gives null. Otherwise Assembly.LoadFrom loads it, and load errors such as
        /// BadImageFormatException propagate to the caller.
        /// </summary>
        public static Assembly getAssemblyByFilename(string filename)
        {
            if(System.IO.File.Exists(filename) == false)
            {
                return null;
            }
            return Assembly.LoadFrom(filename);
        }

        /// <summary>
        /// Does nothing without logFunc. o must be non-null, because its runtime type names the
        /// header line. Properties are written in name order as " -Name=value". A getter that
        /// throws, including an indexer called with no index arguments, is logged as "EXCEPTION:
        /// type: message" instead of stopping the dump.
        /// </summary>
        public static void LogObject(string name, object o, Action<string> logFunc)
        {
            if(logFunc == null)
            {
                return;
            }
            logFunc.Invoke(o.GetType().Name + ": " + name);
            PropertyInfo[] propInfo = o.GetType().GetProperties().OrderBy(p => p.Name).ToArray();
            foreach(PropertyInfo p in propInfo)
            {
                object value = null;
                try
                {
                    value = p.GetValue(o);
                }
                catch(Exception ex)
                {
                    value = "EXCEPTION: " + ex.GetType().Name + ": " + ex.Message;
                }
                logFunc.Invoke(" -" + p.Name + "=" + value);
            }
        }
        
        /// <summary>
        ///     Helper for reflection work - output a human friendly representation of fields, properties, methods and members.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="logFunc"></param>
        public static void LogClassDef(Type t, Action<string> logFunc)
        {
            // Logs twelve groups in a fixed order: fields, then properties, then methods, each as
            // private instance, public instance, private static and public static. DeclaredOnly is
            // not set, so public inherited members are listed too. Property accessors such as
            // get_Name show up again among the methods, because GetMethods returns them.
            if(logFunc == null)
            {
                return;
            }
            logFunc.Invoke("====Class definition for " + t.FullName + "====");
            BindingFlags privInstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic;
            BindingFlags pubInstanceFlags = BindingFlags.Instance | BindingFlags.Public;
            BindingFlags privStaticFlags = BindingFlags.Static | BindingFlags.NonPublic;
            BindingFlags pubStaticFlags = BindingFlags.Static | BindingFlags.Public;
            foreach (FieldInfo info in t.GetFields(privInstanceFlags))
            {
                logFunc.Invoke(" Private field: " + info.Name + ": " + info.FieldType.FullName);
            }
            foreach (FieldInfo info in t.GetFields(pubInstanceFlags))
            {
                logFunc.Invoke(" Public field: " + info.Name + ": " + info.FieldType.FullName);
            }
            foreach (FieldInfo info in t.GetFields(privStaticFlags))
            {
                logFunc.Invoke(" Private Static field: " + info.Name + ": " + info.FieldType.FullName);
            }
            foreach (FieldInfo info in t.GetFields(pubStaticFlags))
            {
                logFunc.Invoke(" Public Static field: " + info.Name + ": " + info.FieldType.FullName);
            }
            foreach (PropertyInfo info in t.GetProperties(privInstanceFlags))
            {
                logFunc.Invoke(" Private prop: " + info.Name + ": " + info.PropertyType.FullName);
            }
            foreach (PropertyInfo info in t.GetProperties(pubInstanceFlags))
            {
                logFunc.Invoke(" Public prop: " + info.Name + ": " + info.PropertyType.FullName);
            }
            foreach (PropertyInfo info in t.GetProperties(privStaticFlags))
            {
                logFunc.Invoke(" Private static prop: " + info.Name + ": " + info.PropertyType.FullName);
            }
            foreach (PropertyInfo info in t.GetProperties(pubStaticFlags))
            {
                logFunc.Invoke(" Public static prop: " + info.Name + ": " + info.PropertyType.FullName);
            }
            foreach(MethodInfo info in t.GetMethods(privInstanceFlags))
            {
                // Only parameter types are written, joined by commas, so overloads show as
                // repeated names with different type lists. Return types are not shown.
                logFunc.Invoke("Private Method: " + info.Name + ": "
                    + string.Join(",", info.GetParameters().Select(p => p.ParameterType.FullName)));
            }
            foreach(MethodInfo info in t.GetMethods(pubInstanceFlags))
            {
                logFunc.Invoke("Public Method: " + info.Name + ": "
                    + string.Join(",", info.GetParameters().Select(p => p.ParameterType.FullName)));
            }
            foreach(MethodInfo info in t.GetMethods(privStaticFlags))
            {
                logFunc.Invoke("Private Static Method: " + info.Name + ": "
                    + string.Join(",", info.GetParameters().Select(p => p.ParameterType.FullName)));
            }
            foreach (MethodInfo info in t.GetMethods(pubStaticFlags))
            {
                logFunc.Invoke("Public Static Method: " + info.Name + ": "
                    + string.Join(",", info.GetParameters().Select(p => p.ParameterType.FullName)));
            }
            logFunc.Invoke("=======");
        }

    }

    /// <summary>
    /// Writes XML sidecar descriptions of a Revit document: its title, export time, export file
    /// name and type, project information parameters, views, and external resource links.
    /// </summary>
    internal static class AssociateXml
    {
        /// <summary>
        /// Writes a Document root with Title, ExportTimeStamp, and optionally
        /// ExportName/ExportType. Its children are ProjectInfo, an empty Views element, and Links.
        /// The file at filename is overwritten by XmlDocument.Save.
        /// </summary>
        internal static void CreateDocumentXML(Document revDoc, string filename, string originalTitle = "", string exportFilename = "")
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement root = doc.CreateElement("Document");
            doc.AppendChild(root);

            System.Xml.XmlAttribute title = doc.CreateAttribute("Title");
            title.Value = revDoc.Title;
            //Note we can't get a good Title from a Document that was just saved... use our capture title instead... 
            if (string.IsNullOrEmpty(title.Value))
            {
                title.Value = originalTitle;
            }
            root.Attributes.Append(title);

            System.Xml.XmlAttribute exportTimestamp = doc.CreateAttribute("ExportTimeStamp");
            // ToString() without a format uses the current culture's date format and adds no zone
            // marker, even though the value is UTC.
            exportTimestamp.Value = DateTime.UtcNow.ToString();
            root.Attributes.Append(exportTimestamp);

            //If provided... write info about the subject of the export (ie. specfic PDF or whatever)
            if (string.IsNullOrEmpty(exportFilename) == false)
            {
                System.Xml.XmlAttribute exportFile = doc.CreateAttribute("ExportName");
                exportFile.Value = System.IO.Path.GetFileName(exportFilename);
                root.Attributes.Append(exportFile);
                System.Xml.XmlAttribute exportType = doc.CreateAttribute("ExportType");
                // Example: "C:\out\A101.pdf" gives ExportName "A101.pdf" and ExportType "PDF". For
                // "x.tar.gz" only the last extension is used, giving "GZ".
                exportType.Value = System.IO.Path.GetExtension(exportFilename).Replace(".", "").ToUpper();
                root.Attributes.Append(exportType);
            }

            System.Xml.XmlElement projectInfo = doc.CreateElement("ProjectInfo");
            root.AppendChild(projectInfo);
            if (revDoc.ProjectInformation != null)
            {
                foreach (Parameter p in revDoc.ProjectInformation.GetOrderedParameters())
                {
                    System.Xml.XmlElement parameter = doc.CreateElement("Parameter");
                    projectInfo.AppendChild(parameter);
                    System.Xml.XmlAttribute name = doc.CreateAttribute("Name");
                    System.Xml.XmlAttribute value = doc.CreateAttribute("Value");
                    System.Xml.XmlAttribute group = doc.CreateAttribute("Group");
                    name.Value = p.Definition.Name;
                    // String parameters are written raw. Every other storage type uses
                    // AsValueString, the display-formatted value with units, so numbers are not
                    // written as raw internal values.
                    if (p.StorageType == StorageType.String)
                    {
                        value.Value = p.AsString();
                    }
                    else
                    {
                        value.Value = p.AsValueString();
                    }
                    // Group is the readable label of the parameter's group type id, not the id
                    // itself.
                    group.Value = LabelUtils.GetLabelForGroup(p.Definition.GetGroupTypeId());
                    parameter.Attributes.Append(name);
                    parameter.Attributes.Append(value);
                    parameter.Attributes.Append(group);
                }

                // A synthetic parameter carrying the host application's version number is appended
                // after the real ones. It is written only when ProjectInformation exists.
                System.Xml.XmlElement parameterVersionInfo = doc.CreateElement("Parameter");
                projectInfo.AppendChild(parameterVersionInfo);
                System.Xml.XmlAttribute nameVersionInfo = doc.CreateAttribute("Name");
                System.Xml.XmlAttribute valueVersionInfo = doc.CreateAttribute("Value");
                System.Xml.XmlAttribute groupVersionInfo = doc.CreateAttribute("Group");
                nameVersionInfo.Value = "Clarity.RevitVersion";
                valueVersionInfo.Value = revDoc.Application.VersionNumber;
                groupVersionInfo.Value = "BuiltIn.Clarity";
                parameterVersionInfo.Attributes.Append(nameVersionInfo);
                parameterVersionInfo.Attributes.Append(valueVersionInfo);
                parameterVersionInfo.Attributes.Append(groupVersionInfo);
            }

            // Views stays empty in this variant. Only CreateViewSheetXMLDoc fills it.
            System.Xml.XmlElement views = doc.CreateElement("Views");
            root.AppendChild(views);

            System.Xml.XmlElement links = createLinkXML(doc, revDoc);
            root.AppendChild(links);

            doc.Save(filename);
        }

        /// <summary>
        /// A null ViewSet writes no file. The views are copied into a list and passed to the IList
        /// overload, which also writes nothing when the list is empty.
        /// </summary>
        internal static void CreateViewSheetXML(ViewSet viewset, Document revDoc, string filename)
        {
            if (viewset == null)
            {
                return;
            }
            //this come in really confusing... viewset isn't even a List or Array, so we can't just convert to that easily... I can't seem to
            //     get to it with Linq
            List<View> views = new List<View>();
            foreach (View v in viewset)
            {
                views.Add(v);
            }
            CreateViewSheetXML(views, revDoc, filename);
        }

        /// <summary>
        /// Same layout as CreateDocumentXML, plus one View element per view. Title and project
        /// parameters come from the first view's Document, while the version number, view names and
        /// links come from revDoc. views must be non-empty, because First() throws on an empty
        /// list; CreateViewSheetXML checks this before calling.
        /// </summary>
        internal static System.Xml.XmlDocument CreateViewSheetXMLDoc(IList<View> views, Document revDoc
            , string originalTitle = "", string exportFilename = "")
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlElement root = doc.CreateElement("Document");
            doc.AppendChild(root);

            System.Xml.XmlAttribute title = doc.CreateAttribute("Title");
            title.Value = views.First().Document.Title;
            //Note we can't get a good Title from a Document that was just saved... use our capture title instead... 
            if (string.IsNullOrEmpty(title.Value))
            {
                title.Value = originalTitle;
            }
            root.Attributes.Append(title);
            System.Xml.XmlAttribute exportTimestamp = doc.CreateAttribute("ExportTimeStamp");
            exportTimestamp.Value = DateTime.UtcNow.ToString();
            root.Attributes.Append(exportTimestamp);
            if (string.IsNullOrEmpty(exportFilename) == false)
            {
                System.Xml.XmlAttribute exportFile = doc.CreateAttribute("ExportName");
                exportFile.Value = System.IO.Path.GetFileName(exportFilename);
                root.Attributes.Append(exportFile);
                System.Xml.XmlAttribute exportType = doc.CreateAttribute("ExportType");
                exportType.Value = System.IO.Path.GetExtension(exportFilename).Replace(".", "").ToUpper();
                root.Attributes.Append(exportType);
            }
            System.Xml.XmlElement projectInfo = doc.CreateElement("ProjectInfo");
            root.AppendChild(projectInfo);
            if (views.First().Document.ProjectInformation != null)
            {
                foreach (Parameter p in views.First().Document.ProjectInformation.GetOrderedParameters())
                {
                    System.Xml.XmlElement parameter = doc.CreateElement("Parameter");
                    projectInfo.AppendChild(parameter);
                    System.Xml.XmlAttribute name = doc.CreateAttribute("Name");
                    System.Xml.XmlAttribute value = doc.CreateAttribute("Value");
                    System.Xml.XmlAttribute group = doc.CreateAttribute("Group");
                    name.Value = p.Definition.Name;
                    if (p.StorageType == StorageType.String)
                    {
                        value.Value = p.AsString();
                    }
                    else
                    {
                        value.Value = p.AsValueString();
                    }
                    group.Value = LabelUtils.GetLabelForGroup(p.Definition.GetGroupTypeId());
                    parameter.Attributes.Append(name);
                    parameter.Attributes.Append(value);
                    parameter.Attributes.Append(group);
                }
                System.Xml.XmlElement parameterVersionInfo = doc.CreateElement("Parameter");
                projectInfo.AppendChild(parameterVersionInfo);
                System.Xml.XmlAttribute nameVersionInfo = doc.CreateAttribute("Name");
                System.Xml.XmlAttribute valueVersionInfo = doc.CreateAttribute("Value");
                System.Xml.XmlAttribute groupVersionInfo = doc.CreateAttribute("Group");
                nameVersionInfo.Value = "Clarity.RevitVersion";
                valueVersionInfo.Value = revDoc.Application.VersionNumber;
                groupVersionInfo.Value = "BuiltIn.Clarity";
                parameterVersionInfo.Attributes.Append(nameVersionInfo);
                parameterVersionInfo.Attributes.Append(valueVersionInfo);
                parameterVersionInfo.Attributes.Append(groupVersionInfo);
            }

            System.Xml.XmlElement viewsElement = doc.CreateElement("Views");
            root.AppendChild(viewsElement);

            foreach (View v in views)
            {

                System.Xml.XmlElement view = doc.CreateElement("View");
                viewsElement.AppendChild(view);
                System.Xml.XmlAttribute type = doc.CreateAttribute("ViewType");
                type.Value = v.ViewType.ToString();
                System.Xml.XmlAttribute uniqueId = doc.CreateAttribute("UniqueId");
                uniqueId.Value = v.UniqueId;
                // The title variable is reused for the view's Name attribute. The root's Title
                // attribute was already appended, so it keeps its value.
                title = doc.CreateAttribute("Name");
                // The name comes from ViewName(revDoc), not from a property on the view.
                title.Value = v.ViewName(revDoc);
                view.Attributes.Append(type);
                view.Attributes.Append(uniqueId);
                view.Attributes.Append(title);
                // Only sheets get a Number attribute, taken from SheetNumber. Other view types
                // have no Number.
                if (v is ViewSheet)
                {
                    System.Xml.XmlAttribute number = doc.CreateAttribute("Number");
                    number.Value = (v as ViewSheet).SheetNumber;
                    view.Attributes.Append(number);
                }

                foreach (Parameter p in v.GetOrderedParameters())
                {
                    System.Xml.XmlElement parameter = doc.CreateElement("Parameter");
                    view.AppendChild(parameter);
                    System.Xml.XmlAttribute name = doc.CreateAttribute("Name");
                    name.Value = p.Definition.Name;
                    System.Xml.XmlAttribute group = doc.CreateAttribute("Group");
                    group.Value = LabelUtils.GetLabelForGroup(p.Definition.GetGroupTypeId());
                    System.Xml.XmlAttribute value = doc.CreateAttribute("Value");
                    // Per-view parameters follow the same AsString/AsValueString rule as
                    // ProjectInfo, but their attributes are appended in Name, Group, Value order
                    // rather than Name, Value, Group.
                    if (p.StorageType == StorageType.String)
                    {
                        value.Value = p.AsString();
                    }
                    else
                    {
                        value.Value = p.AsValueString();
                    }
                    parameter.Attributes.Append(name);
                    parameter.Attributes.Append(group);
                    parameter.Attributes.Append(value);
                }
            }

            System.Xml.XmlElement links = createLinkXML(doc, revDoc);
            root.AppendChild(links);

            return doc;
        }

        internal static void CreateViewSheetXML(IList<View> views, Document revDoc, string filename
            , string originalTitle = "", string exportFilename = "")
        {
            // A null or empty list returns before anything is built, which keeps First() in
            // CreateViewSheetXMLDoc from throwing.
            if (views == null || views.Count <= 0)
            {
                return;
            }
           CreateViewSheetXMLDoc(views, revDoc, originalTitle, exportFilename).Save(filename); 
        }

        /// <summary>
        ///     Add link info to the XML from the document.  
        /// </summary>
        /// <remarks>
        ///     Returns empty Links element and notes an exception in the journal if the link load fails for any reason.  Can't be done in Journal mode.
        /// </remarks>
        /// <param name="doc"></param>
        /// <param name="revDoc"></param>
        /// <returns></returns>
        private static System.Xml.XmlElement createLinkXML(System.Xml.XmlDocument doc, Document revDoc)
        {
            // Builds one link element per external resource reference of every element that has
            // one, with id, type, typeid, path, status, version and loaded attributes. A failure
            // reading one reference's version status is recorded in status, and the loop
            // continues. Any other exception stops the loop and writes a journal comment. Links
            // added before that failure stay in the returned element.
            System.Xml.XmlElement links = doc.CreateElement("Links");
            try
            {
                foreach (ElementId linkErfId in ExternalResourceUtils.GetAllExternalResourceReferences(revDoc))
                {
                    // linkErfId is the id of the element owning the references. The same id
                    // therefore repeats on each link element produced from that element.
                    Element e = revDoc.GetElement(linkErfId);
                    foreach (KeyValuePair<ExternalResourceType, ExternalResourceReference> erfPair in e.GetExternalResourceReferences())
                    {
                        //May have multiple references for a single resourceId, though I'm not sure what that really means or if it ever actually happens here.
                        ExternalResourceReference erf = erfPair.Value;
                        string linkStatus = "";
                        try
                        {
                            linkStatus = erf.GetResourceVersionStatus().ToString();
                        }
                        catch (Exception exx)
                        {
                            linkStatus = "Error: " + exx.Message;
                        }
                        string elemType = e.GetType().Name;
                        string isLoaded = "N/A";


                        // loaded is asked of Revit only for RevitLinkType elements. All other
                        // element types keep "N/A".
                        if (e is RevitLinkType)
                        {
                            //Ask Revit if it's loaded.
                            isLoaded = RevitLinkType.IsLoaded(revDoc, linkErfId).ToString();
                        }

                        System.Xml.XmlElement link = doc.CreateElement("link");
                        links.AppendChild(link);
                        System.Xml.XmlAttribute refId = doc.CreateAttribute("id");
                        link.Attributes.Append(refId);
                        System.Xml.XmlAttribute extType = doc.CreateAttribute("type");
                        link.Attributes.Append(extType);
                        System.Xml.XmlAttribute guid = doc.CreateAttribute("typeid");
                        link.Attributes.Append(guid);
                        System.Xml.XmlAttribute paths = doc.CreateAttribute("path");
                        link.Attributes.Append(paths);
                        System.Xml.XmlAttribute status = doc.CreateAttribute("status");
                        link.Attributes.Append(status);
                        System.Xml.XmlAttribute version = doc.CreateAttribute("version");
                        link.Attributes.Append(version);
                        System.Xml.XmlAttribute loaded = doc.CreateAttribute("loaded");
                        link.Attributes.Append(loaded);
                        refId.Value = linkErfId.ToString();
                        extType.Value = elemType;
                        // typeid is the GUID of the resource type key for this reference pair,
                        // while type is the .NET class name of the owning element.
                        guid.Value = erfPair.Key.Guid.ToString();
                        paths.Value = erf.InSessionPath;
                        status.Value = linkStatus;
                        version.Value = erf.Version;
                        loaded.Value = isLoaded;
                    }
                }
            }
            catch(Exception ex)
            {
                revDoc.Application.WriteJournalComment("NOTE: Exception while writing XML link info: " + ex.GetType().Name + ": " + ex.Message, false);
            }
            return links;
        }
    }
}
