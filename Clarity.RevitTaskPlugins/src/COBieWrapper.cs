/*
 * Runs a COBie spreadsheet export inside Revit by reaching, through reflection, into COBie add-in
 * assemblies that are not referenced at compile time. CreateInstance has to run first. It creates
 * the add-in's spreadsheet command object and loads the core, API and Revit API assemblies that
 * the command assembly references, and every other method resolves types or members from those.
 * Resolving the template (InitSharedData or Export) also caches the document repository in
 * _currentSettings, which sheet collection reads. For each sheet, GatherSheetModelObjects builds a
 * SheetModel and stores it on the ExportTypeReflectionValues entry, and CollectSheetModelObjects
 * fills it through the command's private collect method. CreateConfigExportVM and
 * CreateExportModelObject then assemble the settings and the sheets, and Export runs the add-in's
 * exporter on the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telsavia.PluginAPI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using System.Collections;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Wraps one instance of the add-in's spreadsheet command. The document (_doc), the logger and
    /// TemplateDirectory are used here as members of ReflectionAddinWrapperBase.
    /// </summary>
    class COBieWrapper : ReflectionAddinWrapperBase
    {
        #region Internal COBie Enums/classes
        public enum CobieSheetsInternal { Unset, None, All, Attribute, Contact, Coordinate, Facility, Floor, Type, Component, Space, System, Zone }
        #endregion

        /// <summary>
        /// Spreadsheet command object created by CreateInstance. It stays null until then, and
        /// every method that reflects over it needs it set.
        /// </summary>
        private object _cobieInstance;
        /// <summary>
        /// Document repository returned by the add-in's GetDocumentRepository, set in
        /// getCOBieTemplateFile. CollectSheetModelObjects reads its ParameterMap, Settings and
        /// Contacts properties.
        /// </summary>
        private Object _currentSettings;
        /// <summary>
        /// Full template path resolved by InitSharedData and exposed as XLTemplate.
        /// </summary>
        private string _xlTemplateName;

        /// <summary>
        /// Set in CreateInstance only when the command assembly references an assembly of that
        /// simple name. Otherwise it stays null, and any later GetType call on it throws.
        /// </summary>
        private Assembly _cobieCoreAsm;
        private Assembly _cobieApiAsm;
        private Assembly _cobieRevitApiAsm;

        
        /// <summary>
        /// Name of the add-in assembly; it returns the same value as AssemblyNameBackup.
        /// </summary>
        public override string AssemblyName
        {
            get
            {
                var cobieConfig = GetType().Assembly.GetCustomAttributes<AssemblyConfigurationAttribute>().First().Configuration;
                return "AIT.Common.App";
            }
        }

        public override string AssemblyNameBackup { get { return "AIT.Common.App"; } }
        public Assembly CobieApiAsm { get { return _cobieApiAsm; } }
        /// <summary>
        /// Assembly held by the base class. CreateInstance looks up the command type in it and
        /// reads its references from it.
        /// </summary>
        public Assembly CobieAsm { get { return _reflectAsm; } }
        public string XLTemplate { get { return _xlTemplateName;  } }
        public COBieWrapper(Document doc, ITaskLogger logger) : base(doc, logger)  {}

        #region Initialization Methods
        /// <summary>
        /// Returns the US template path by default and switches to the UK file when the
        /// repository's Settings.USTemplate is false; for example, false gives TemplateDirectory
        /// combined with COBie.Extension.Template.UK.xlsx. It also refreshes _currentSettings on
        /// each call, and both InitSharedData and Export call it.
        /// </summary>
        private string getCOBieTemplateFile()
        {
            string templateName = Path.Combine(TemplateDirectory,"COBie.Extension.Template.USA.xlsx");
            var utilType = _cobieRevitApiAsm.GetType("ADSK.AIT.COBie.Revit.API.UtilityRevit");
            // _cobieRevitApiAsm must already have been loaded by CreateInstance for this type
            // lookup to work.
            if (utilType == null) { _logger.Log("Template settings not found", true); throw new ApplicationException("Template settings not found"); }
            var getmethod = utilType.GetMethod("GetDocumentRepository",BindingFlags.Static|BindingFlags.Public);

            // The static repository method takes the current document as its only argument, so the
            // repository returned belongs to _doc.
            object[] param = new object[] { _doc };
            _currentSettings = getmethod.Invoke(null, param);

            var settings = _currentSettings.GetType().GetProperty("Settings").GetValue(_currentSettings);
            bool isUSTemplate = (bool)settings.GetType().GetProperty("USTemplate").GetValue(settings);
            if(!isUSTemplate)
                templateName = Path.Combine(TemplateDirectory,"COBie.Extension.Template.UK.xlsx");

            return templateName;
        }
        /// <summary>
        /// Points the command object at uiDoc's document and version, then empties its static
        /// sheet-tracking collection. For each target it tries the underscore field name first and
        /// the alternative name second. A field that is not found is only logged. The method
        /// returns false only when an exception escapes the outer try.
        /// </summary>
        public bool InitializeExportClassProperties(UIDocument uiDoc, XLFileWrapper xlFileWrapper, Settings s)
            {
            try
            {
                FieldInfo rvtDoc = _cobieInstance.GetType().GetField("_revitDoc", BindingFlags.NonPublic | BindingFlags.Instance);
                if (rvtDoc != null)
                {
                    var origProp = rvtDoc.GetValue(_cobieInstance);
                    rvtDoc.SetValue(_cobieInstance, uiDoc.Document);
                }
                else
                {
                    _logger.Log("NOTE: SettingsInitialized _revitDoc property not found.", true);
                    rvtDoc = _cobieInstance.GetType().GetField("RevitDoc", BindingFlags.NonPublic | BindingFlags.Instance);
                    if(rvtDoc!=null)
                    { rvtDoc.SetValue(_cobieInstance, uiDoc.Document); }
                    else
                    { _logger.Log("SettingsInitialized RevitDoc property not found.", true); }
                }
                // The text has the form VersionName followed by ", Build: " and then VersionBuild.
                var versionInfo = uiDoc.Application.Application.VersionName + ", Build: " + uiDoc.Application.Application.VersionBuild;
                FieldInfo revitInfo = _cobieInstance.GetType().GetField("_revitInfo", BindingFlags.NonPublic | BindingFlags.Instance);
                if (revitInfo != null)
                {
                    revitInfo.SetValue(_cobieInstance, versionInfo);
                }
                else
                {
                    _logger.Log("NOTE: _revitInfo field not found.", true);

                    revitInfo = _cobieInstance.GetType().GetField("RevitInfo", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (revitInfo != null)
                    {
                        revitInfo.SetValue(_cobieInstance, versionInfo);
                    }
                }

                //Class static field that needs cleared. Settings instance not reset of application lifespan so needs cleared
                FieldInfo sheetsWithExp = _cobieInstance.GetType().GetField("_sheetsWithExportedData", BindingFlags.NonPublic | BindingFlags.Static);
                // The field is static, so GetValue ignores the instance argument. Clear is looked
                // up by name, so any collection type with a public Clear method works. A failure
                // here is logged as a non-error and does not make the method return false.
                if (sheetsWithExp != null)
                {
                    try
                    {
                        var ssheetsWExp = sheetsWithExp.GetValue(_cobieInstance);
                        if (ssheetsWExp != null)
                        {
                            MethodInfo mtd = ssheetsWExp.GetType().GetMethod("Clear", BindingFlags.Public | BindingFlags.Instance);

                            if (mtd != null)
                            {
                                mtd.Invoke(ssheetsWExp, null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Log("_SheetsWithExportedData clear. Exception Method: " + ex.Message, false);
                    }

                }


                return true;
            }
            catch (Exception e)
            {
                _logger.Log("SettingsInitialized Exception: " + e.Message, true);
                return false;
            }

        }

        /// <summary>
        /// ValidationResult is known only at run time, so the empty List&lt;ValidationResult&gt; is
        /// built with MakeGenericType. It is returned as object so that callers can pass it
        /// unchanged as listValRes to each gather and collect call.
        /// </summary>
        public object GetListValidateResults()
        {
            Type valResType = CobieApiAsm.GetType("ADSK.AIT.COBie.API.DataModel.ValidationResult");
            if (valResType == null)
            {
                throw new ApplicationException("Unable to find ValidationResult class!");
            }

            var listValRes = Activator.CreateInstance(typeof(List<>).MakeGenericType(valResType));
            return listValRes;
        }
        #endregion

        #region Export Methods
        /// <summary>
        /// Builds the exporter with a freshly resolved template path and calls its Export(model,
        /// out string). It returns true whenever the call completes, even if errorMessage is not
        /// empty. It returns false with an empty message if the method is missing or throws, and it
        /// throws if the exporter type cannot be found.
        /// </summary>
        internal bool Export(object modelObject, out string errorMessage)
        { //COBieExporter

            Type exporterType = CobieApiAsm.GetType("ADSK.AIT.COBie.API.Services.Implementation.CobieExporter");
            if (exporterType == null)
            {
                throw new ApplicationException("Unable to find COBieExporter class!");
            }
            var exporter = Activator.CreateInstance(exporterType, new object[] { getCOBieTemplateFile() });
            if (exporter == null)
            {
                throw new ApplicationException("Unable to get CobieExporter instance");
            }
            var expMethod = exporter.GetType().GetMethod("Export", BindingFlags.Public | BindingFlags.Instance);
            if (expMethod != null)
            {
                try
                {
                    // The null slot stands for the out parameter. After Invoke, reflection writes
                    // the out value back into this array.
                    var plist = new object[] { modelObject, null };
                    expMethod.Invoke(exporter, plist);
                    // The second parameter is out, so the message is read from plist[1] and not
                    // from a return value.
                    errorMessage = (string)plist[1];
                    return true;
                }
                catch (Exception exc)
                {
                    _logger.Log("Exception running Export! Exception: " + exc.ToString(), true);
                }
            }
            errorMessage = "";
            return false; 
        }

        /// <summary>
        /// Copies the plugin Settings onto a new instance of the add-in's ExportSettings one
        /// property at a time. A property that is missing on the run-time type is skipped without
        /// error, so the object keeps that property's default value.
        /// </summary>
        public object CreateConfigExportVM(Autodesk.Revit.DB.Document doc, Settings settings)
        {
            Type exportSettingType = CobieApiAsm.GetType("ADSK.AIT.COBie.API.DataModel.ExportSettings");
            if (exportSettingType == null)
            {
                throw new ApplicationException("Unable to find ExportModel class!");
            }

            var exportVM = Activator.CreateInstance(exportSettingType);
            if (exportVM == null)
            {
                throw new ApplicationException("Unable to get exportVM instance");
            }
            var filePath = settings.fileName;
            PropertyInfo prop = exportVM.GetType().GetProperty("FilePath", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null)
            {
                prop.SetValue(exportVM, filePath);
            }

            prop = exportVM.GetType().GetProperty("CreateNew", BindingFlags.Public | BindingFlags.Instance);
            if (prop != null)
            {
                // CreateNew is true only for WriteModes.Overwrite. Any other write mode gives
                // false.
                prop.SetValue(exportVM, (settings.wMode == Settings.WriteModes.Overwrite));
            }
            prop = exportVM.GetType().GetProperty("ExportContact", BindingFlags.Public | BindingFlags.Instance);
            if (prop != null)
            {
                prop.SetValue(exportVM, settings.ExportContact);
            }
            prop = exportVM.GetType().GetProperty("ExportFloor", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null)
            {
                prop.SetValue(exportVM, settings.ExportFloor);
            }
            prop = exportVM.GetType().GetProperty("ExportFacility", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null)
            {
                prop.SetValue(exportVM, settings.ExportFacility);
            }
            prop = exportVM.GetType().GetProperty("ExportSpace", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null)
            {
                prop.SetValue(exportVM, settings.ExportSpace);
            }
            prop = exportVM.GetType().GetProperty("ExportZone", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null)
            {
                prop.SetValue(exportVM, settings.ExportZone);
            }
            prop = exportVM.GetType().GetProperty("ExportComponent", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null)
            {
                prop.SetValue(exportVM, settings.ExportComponent);
            }
            prop = exportVM.GetType().GetProperty("ExportSystem", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null)
            {
                prop.SetValue(exportVM, settings.ExportSystem);
            }
            prop = exportVM.GetType().GetProperty("ExportAttribute", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null)
            {
                prop.SetValue(exportVM, settings.ExportAttribute);
            }
            prop = exportVM.GetType().GetProperty("ExportCoordinate", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null)
            {
                prop.SetValue(exportVM, settings.ExportCoordinate);
            }

            return exportVM;
        }
        /// <summary>
        /// Wraps config and the sheet models into the add-in's ExportModel. The sheets are added in
        /// the order of the sheets list, and each entry must already have SheetModel set by
        /// GatherSheetModelObjects. If ExportModel has no Sheets property, null is passed to the
        /// constructor in place of the list.
        /// </summary>
        public object CreateExportModelObject(XLFileWrapper xlFileWrapper, Document doc, object config, List<ExportTypeReflectionValues> sheets, Settings settings)
        {
            Type exportModelType = CobieApiAsm.GetType("ADSK.AIT.COBie.API.DataModel.ExportModel");
            if (exportModelType == null)
            {
                throw new ApplicationException("Unable to find ExportModel class!");
            }

            IList orderedSheetModels = null;
            var prop = exportModelType.GetProperty("Sheets", BindingFlags.Public | BindingFlags.Instance);
            if (prop != null)
            {
                // The collection is created from the declared type of Sheets. That type must
                // therefore be a concrete class with a public parameterless constructor, and the
                // cast requires it to implement IList.
                orderedSheetModels = (IList)Activator.CreateInstance(prop.PropertyType);
                foreach (var item in sheets)
                {
                    orderedSheetModels.Add(item.SheetModel);
                }
            }
            // The constructor is matched by these two arguments, config first and the sheet list
            // second.
            var exportModel = Activator.CreateInstance(exportModelType, new object[] { config, orderedSheetModels });
            if (exportModel == null)
            {
                throw new ApplicationException("Unable to get ExportModel ");
            }
            return exportModel;
        }

        /// <summary>
        /// Creates the add-in SheetModel for one sheet kind, sets its Export flag from eType and
        /// stores it in eType.SheetModel. When the sheet needs no collection step, it also assigns
        /// the model to the command's private field named by memberVarOrMethodName. Sheets that do
        /// need collection are left to CollectSheetModelObjects.
        /// </summary>
        public void GatherSheetModelObjects(XLFileWrapper xlFileWrapper, Document doc, ExportTypeReflectionValues eType, Settings settings, object listValRes)
        {
            _logger.Log(eType.memberVarOrMethodName + " to sheet " + eType.sheetName, false);

            Type sheetModelType = CobieApiAsm.GetType("ADSK.AIT.COBie.API.DataModel.SheetModel");
            if (sheetModelType == null)
            {
                throw new ApplicationException("Unable to find SheetModel class!");
            }


            var enumsType = CobieApiAsm.GetType("ADSK.AIT.COBie.API.Enums");
            if (enumsType == null)
            {
                throw new ApplicationException("Unable to find Enums Type class!");
            }

            object sheetModel = null;
            // CobieSheets is looked up as a member of the Enums type, and the first match is cast
            // to Type, so it has to be a nested enum.
            var members = enumsType.GetMember("CobieSheets", BindingFlags.Public);
            if (members == null || members.Length == 0)
            {
                throw new ApplicationException("Unable to find Enums Type class!");
            }

            // Enum.ToObject maps by numeric value, not by name. For example, a sheetType whose
            // underlying value is 3 becomes whichever CobieSheets member has the value 3.
            object enumInstance = Enum.ToObject((Type)members[0], (object)eType.sheetType);

            sheetModel = Activator.CreateInstance(sheetModelType, new object[] { enumInstance });
            if (sheetModel == null)
            {
                throw new ApplicationException("Unable to get Sheetmodel for " + eType.sheetType);
            }

            var prop = sheetModel.GetType().GetProperty("Export", BindingFlags.Public | BindingFlags.Instance);

            if (prop != null) //boolean
            {
                prop.SetValue(sheetModel, eType.Export);
            }
            eType.SheetModel = sheetModel;

            if (!eType.CollectNeeded)
            {

                _logger.Log("Setting export variable "+eType.memberVarOrMethodName, false);
                var exportMemVar = this._cobieInstance.GetType().GetField(eType.memberVarOrMethodName, BindingFlags.NonPublic | BindingFlags.Instance);
                if (exportMemVar != null)
                {
                    try
                    {
                        exportMemVar.SetValue(this._cobieInstance, sheetModel);
                    }
                    catch (Exception exp)
                    {
                        _logger.Log("Failed to find member variable " + enumsType.Name + " on Export Command. Exception Method: " + exp.Message, false);
                    }
                }
                else
                {
                    _logger.Log("Failed to find member variable " + enumsType.Name + " on Export Command", true);
                }
            }
        }
        //Requires Revit
        public void CollectSheetModelObjects(XLFileWrapper xlFileWrapper, Document doc, ExportTypeReflectionValues eType, Settings settings, object listValRes)
        {
            if (!eType.CollectNeeded) return;
            _logger.Log(eType.memberVarOrMethodName + " to sheet " + eType.sheetName, false);
            try
            {
                // The parameter map and the repository settings are read once here and shared by
                // every case below.
                var parameterMap = _currentSettings.GetType().GetProperty("ParameterMap").GetValue(_currentSettings);
                var revitSettings = _currentSettings.GetType().GetProperty("Settings").GetValue(_currentSettings);
                switch (eType.memberVarOrMethodName.ToString())
                {
                    case "CollectContacts": //List<ADSK.AIT.COBie.API.DataModel.Contact>
                        {
                            MethodInfo Method = this._cobieInstance.GetType().GetMethod(eType.memberVarOrMethodName, BindingFlags.NonPublic | BindingFlags.Instance);
                            if (Method != null)
                            {
                                var contactType = _cobieRevitApiAsm.GetType("ADSK.AIT.COBie.API.DataModel.Contact");
                                // The contact list is the repository's Contacts property, read one
                                // level further through that object's own Contacts property.
                                var rvtObjOnSheets = _currentSettings.GetType().GetProperty("Contacts").GetValue(_currentSettings);
                                var listConts = rvtObjOnSheets.GetType().GetProperty("Contacts").GetValue(rvtObjOnSheets);

                                var IDType = revitSettings.GetType().GetProperty("IDType").GetValue(revitSettings);
                                var ps = new object[] { eType.SheetModel, listConts, IDType, listValRes };
                                var res = (Exception)Method.Invoke(_cobieInstance, ps);
                                if (res != null)
                                {
                                    _logger.Log("Exception returned collecting sheet:  " + eType.sheetName + "Exception: " + res.ToString(), true);
                                }
                            }

                        }
                        break;
                    case "CollectFacility":
                        {
                            var Method = this._cobieInstance.GetType().GetMethod(eType.memberVarOrMethodName, BindingFlags.NonPublic | BindingFlags.Instance);
                            if (Method != null)
                            {
                                var ps = new object[] { eType.SheetModel, _doc, revitSettings, settings.ExportAttribute, parameterMap, listValRes };
                                var res = (Exception)Method.Invoke(_cobieInstance, ps);
                                if (res != null)
                                {
                                    _logger.Log("Exception returned collecting sheet:  " + eType.sheetName + "Exception: " + res.ToString(), true);
                                }
                            }
                        }
                        break;
                    // These three collect methods are called with one identical seven-argument
                    // list, which includes the attribute and coordinate flags.
                    case "CollectFloors":
                    case "CollectSpaces":
                    case "CollectComponents":
                        {
                            var Method = this._cobieInstance.GetType().GetMethod(eType.memberVarOrMethodName, BindingFlags.NonPublic | BindingFlags.Instance);
                            if (Method != null)
                            {
                                var ps = new object[] { eType.SheetModel, _doc, parameterMap, revitSettings, settings.ExportAttribute, settings.ExportCoordinate, listValRes };
                                var res = (Exception)Method.Invoke(_cobieInstance, ps);
                                if (res != null)
                                {
                                    _logger.Log("Exception returned collecting sheet:  " + eType.sheetName + "Exception: " + res.ToString(), true);
                                }
                            }
                        }
                        break;
                    case "CollectZones":
                        {
                            var Method = this._cobieInstance.GetType().GetMethod(eType.memberVarOrMethodName, BindingFlags.NonPublic | BindingFlags.Instance);
                            if (Method != null)
                            {
                                // Here revitSettings comes before parameterMap, which is the
                                // reverse of the floors, spaces and components case. The order has
                                // to follow each method's own signature.
                                var ps = new object[] { eType.SheetModel, _doc, revitSettings, parameterMap, listValRes };
                                var res = (Exception)Method.Invoke(_cobieInstance, ps);
                                if (res != null)
                                {
                                    _logger.Log("Exception returned collecting sheet:  " + eType.sheetName + "Exception: " + res.ToString(), true);
                                }
                            }
                        }
                        break;
                    case "CollectSystems":
                        {
                            var Method = this._cobieInstance.GetType().GetMethod(eType.memberVarOrMethodName, BindingFlags.NonPublic | BindingFlags.Instance);
                            if (Method != null)
                            {
                                // Systems take parameterMap before revitSettings and only the
                                // attribute flag, with no coordinate flag.
                                var ps = new object[] { eType.SheetModel, _doc, parameterMap, revitSettings, settings.ExportAttribute, listValRes };
                                var res = (Exception)Method.Invoke(_cobieInstance, ps);
                                if (res != null)
                                {
                                    _logger.Log("Exception returned collecting sheet:  " + eType.sheetName + "Exception: " + res.ToString(), true);
                                }
                            }
                        }
                        break;
                    case "CollectTypes":
                        {
                            var Method = this._cobieInstance.GetType().GetMethod(eType.memberVarOrMethodName, BindingFlags.NonPublic | BindingFlags.Instance);
                            if (Method != null)
                            {
                                // Types use the same order as zones, revitSettings then
                                // parameterMap, and add the attribute flag.
                                var ps = new object[] { eType.SheetModel, _doc, revitSettings, parameterMap, settings.ExportAttribute, listValRes };
                                var res = (Exception)Method.Invoke(_cobieInstance, ps);
                                if (res != null)
                                {
                                    _logger.Log("Exception returned collecting sheet:  " + eType.sheetName + "Exception: " + res.ToString(), true);
                                }
                            }
                        }
                        break;
                }

            }
            catch (Exception exp)
            {
                _logger.Log("Exception collecting sheet:  " + eType.sheetName + "Exception: " + exp.ToString(), true);
            }
        }
        #endregion

        #region Initialize Shared Data
        /// <summary>
        /// Resolves the template path, which also caches the repository in _currentSettings. It
        /// throws ApplicationException if the path is empty or the file is not on disk; otherwise
        /// it returns true. CreateInstance must have run first.
        /// </summary>
        public bool InitSharedData(UIDocument uiDoc,  bool contacts, bool elements)
        {
            _logger.Log("Get Template file.", false);
            _xlTemplateName = this.getCOBieTemplateFile();
            if (String.IsNullOrEmpty(_xlTemplateName))
                throw new ApplicationException("Unable to Find XMLTemplate Name!");
            if (!File.Exists(_xlTemplateName))
                throw new ApplicationException("Unable to Find XMLTemplate : " + _xlTemplateName + " on disk!");
            return true;
        }
        #endregion


        #region Create Instance
        /// <summary>
        /// Returns false if the command type is missing from CobieAsm or cannot be created.
        /// Otherwise it stores the instance and loads the three referenced assemblies by simple
        /// name. A reference that is not found leaves its field null and does not change the result
        /// of true.
        /// </summary>
        public bool CreateInstance()
        {
            String csTypeName = "ADSK.AIT.COBie.Revit.Shell.CmdCreateSpreadsheet";
            Type cType = CobieAsm.GetType(csTypeName);
            if (cType == null) return false;
            var creationObject = Activator.CreateInstance(cType);
            if (creationObject == null) return false;
            _cobieInstance = creationObject;
            // Assembly.Load receives the full AssemblyName from the reference, so it asks for the
            // exact identity the command assembly was built against.
            var coreAsmName = this.CobieAsm.GetReferencedAssemblies().FirstOrDefault(a => a.Name == "AIT.COBie.Core");
            if (coreAsmName != null)
            {
                _cobieCoreAsm = Assembly.Load(coreAsmName);
            }
            var apiAsmName = this.CobieAsm.GetReferencedAssemblies().FirstOrDefault(a => a.Name == "AIT.COBie.API");
            if (apiAsmName != null)
            {
                _cobieApiAsm = Assembly.Load(apiAsmName);
            }
            var revitApiAsmName = this.CobieAsm.GetReferencedAssemblies().FirstOrDefault(a => a.Name == "AIT.COBie.RevitAPI");
            if (revitApiAsmName != null)
            {
                _cobieRevitApiAsm = Assembly.Load(revitApiAsmName);
            }

            return true;

        }
        #endregion
    }
}
