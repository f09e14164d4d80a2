// The CAD add-in (Clarity.AcadTaskProcessor's TypeLoader) takes its task types from the assemblies beside it marked as AutoCAD plug-ins.
[assembly: AssemblyPluginType("AutoCAD")]
