/*
 * Tests the file-accessor library: the attribute mapper that turns exported document XML into a
 * flat name-to-value dictionary under a mapping configuration, the dynamic template parser,
 * relative-path keys and folder mappings, casting accessors to interfaces, and loading accessor
 * plug-ins from disk. Mapping and sheetsXml supply a configuration and a document with one
 * project-info block and any number of identical sheet views. The loader test compiles a sample
 * accessor with CodeDom into a new folder and runs it inside a separate AppDomain based there. Its
 * results come back through that domain's data slots.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Clarity.FileAccessor;
using Microsoft.CSharp;
using Xunit;

namespace Clarity.Tests
{
    public class FileAccessorTests
    {
        /// <summary>
        /// Maps by Source: ProjectInfo and View parameters are renamed, with optional operations;
        /// Static values apply under an XPath Condition or a Project name; and Dynamic builds a
        /// value from a template.
        /// </summary>
        private const string Mapping = @"<AttributeMapping>
  <Map Source='ProjectInfo' From='Project Number' To='ProjectNo'><Operation Type='Replace' Find='-' ReplaceWith='.' /><Operation Type='Upper' /></Map>
  <Map Source='View' From='Sheet Number' To='DocNumber' />
  <Map Source='Static' To='Status' StaticValue='S0' Condition=""/Document/ProjectInfo/Parameter[@Name='Client' and @Value='ACME']"" />
  <Map Source='Static' To='Suitability' StaticValue='S4' Condition=""/Document/ProjectInfo/Parameter[@Name='Client' and @Value='Other']"" />
  <Map Source='Static' To='Status' StaticValue='S9' Project='Tower B' />
  <Map Source='Dynamic' To='Title' DynamicTemplate='[filenameNoExt] - [Metadata:DocNumber]' />
</AttributeMapping>";

        private static string sheetsXml(int sheets)
        {
            string view = "<View><Parameter Name='Sheet Number' Value='A101'/><Parameter Name='Sheet Name' Value='Plan'/></View>";
            // Project number ab-12 and client ACME, with each sheet repeating the same A101/Plan
            // view.
            return "<Document><ProjectInfo><Parameter Name='Project Number' Value='ab-12'/><Parameter Name='Client' Value='ACME'/></ProjectInfo><Views>"
                + string.Concat(Enumerable.Repeat(view, sheets)) + "</Views></Document>";
        }

        // A single sheet maps project info and sheet parameters, renames and transforms them, adds the static
        // values whose condition holds for this project and fills dynamic templates from the file and the results.
        [Fact]
        public void MapperMapsASingleSheetExport()
        {
            // The project is Tower A, so the Static map limited to Tower B is not applied and
            // Status stays S0.
            var config = AttributeMappingConfig.Parse(Mapping, "Tower A");
            var result = AttributeXMLMapper.GetEnvironmentDataFromXMLString(sheetsXml(1), config, "Model.rvt");

            // Replace turns ab-12 into ab.12 and then Upper gives AB.12, since the operations run
            // in the order listed.
            Assert.Equal("AB.12", result["ProjectNo"]);
            // Client has no map of its own but is still copied under its own name.
            Assert.Equal("ACME", result["Client"]);
            Assert.Equal("A101", result["DocNumber"]);
            // With a single sheet, unmapped sheet parameters are kept under their own names.
            Assert.Equal("Plan", result["Sheet Name"]);
            Assert.Equal("S0", result["Status"]);
            // The Suitability condition asks for client Other, which this document doesn't have.
            Assert.False(result.ContainsKey("Suitability"));
            // [filenameNoExt] gives Model from Model.rvt, and [Metadata:DocNumber] reads the
            // already-mapped A101, so dynamic maps see earlier results.
            Assert.Equal("Model - A101", result["Title"]);
        }

        // Several sheets map only the project information, plus the sheet parameters that a View map names.
        [Fact]
        public void MapperTakesOnlyNamedSheetParametersFromSeveralSheets()
        {
            var config = AttributeMappingConfig.Parse(Mapping, "Tower A");
            var result = AttributeXMLMapper.GetEnvironmentDataFromXMLString(sheetsXml(2), config, "Model.rvt");

            Assert.Equal("AB.12", result["ProjectNo"]);
            Assert.Equal("A101", result["DocNumber"]);
            // Sheet Name has no View map, so with two sheets it is dropped, while DocNumber still
            // comes from its mapped sheet parameter.
            Assert.False(result.ContainsKey("Sheet Name"));
        }

        [Fact]
        public void MapperReadsProjectWiseProperties()
        {
            var config = AttributeMappingConfig.Parse(@"<AttributeMapping>
  <Map Source='ProjectWiseDocument' From='Description' To='Title'><Operation Type='Trim' /></Map>
  <Map Source='ProjectWiseTransaction' From='User' To='Author' />
  <Map Source='ProjectWiseFolder' From='Missing' To='Nothing' />
</AttributeMapping>", "");
            // Description comes from Document_Properties and User from an attribute of
            // Transaction_Info; the document has no folder element.
            string pw = "<Root><Document_Properties><DocProp Name='Description' Value=' Level 1 '/></Document_Properties><Transaction_Info User='bob'/></Root>";
            var logged = new List<string>();
            var doc = new XmlDocument();
            doc.LoadXml(pw);

            // No file name is passed, and messages go to the given log action.
            var result = AttributeXMLMapper.GetEnvironmentDataFromXML(doc, config, null, logged.Add);

            // Trim removes the spaces around Level 1.
            Assert.Equal("Level 1", result["Title"]);
            Assert.Equal("bob", result["Author"]);
            Assert.False(result.ContainsKey("Nothing"));
            // A property that isn't found adds no key and logs a not-found line instead.
            Assert.Contains(logged, l => l.Contains("ProjectWise Property Not found: Missing"));
        }

        [Fact]
        public void MappingConfigRejectsBadMaps()
        {
            // Each malformed mapping fails at parse time with its own exception: a bad XPath
            // condition, an unknown operation type, an invalid MapOption value, and unclosed XML.
            Assert.Throws<XPathException>(() => AttributeMappingConfig.Parse("<M><Map From='a' Condition='[' /></M>", ""));
            Assert.Throws<FormatException>(() => AttributeMappingConfig.Parse("<M><Map From='a'><Operation Type='Reverse' /></Map></M>", ""));
            Assert.Throws<ArgumentException>(() => AttributeMappingConfig.Parse("<M><SingleSheet MapOption='Sheets' /></M>", ""));
            Assert.Throws<XmlException>(() => AttributeMappingConfig.Parse("<M>", ""));
            // Read on a file that doesn't exist returns null rather than throwing.
            Assert.Null(AttributeMappingConfig.Read(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"), ""));
        }

        [Fact]
        public void DynamicParserFillsFileDefaultsAndMetadata()
        {
            var metadata = new Dictionary<string, string> { ["Rev"] = "C02", ["Discipline"] = "AR" };

            // [Discipline], without the Metadata: prefix, also reads the metadata; [ext] gives the
            // extension without its dot; and an unknown token is left as written.
            string parsed = DynamicMetadataParser.ParseTemplate("[filenameNoExt]_[Metadata:Rev]_[Discipline]_[ext]_[Unknown]", "Model.rvt", metadata);

            Assert.Equal("Model_C02_AR_rvt_[Unknown]", parsed);
            // An empty template is rejected when the parser is constructed.
            Assert.Throws<ArgumentException>(() => new DynamicMetadataParser(""));
        }

        [Fact]
        public void RelativePathKeysFollowTheMappingRules()
        {
            // The leading slash and the doubled slash collapse, and forward slashes become
            // backslashes, while spaces and %20 are kept in Path.
            var path = new FileSyncRelativeFilePath("/Proj//Arch/My  File%20A.rvt");
            var mappings = new Dictionary<string, string> { ["Short"] = "Proj", ["Long"] = "Proj\\Arch" };

            Assert.Equal("Proj\\Arch\\My  File%20A.rvt", path.Path);
            // The key is upper-cased, and the run of spaces, the %20 and the dot each become one
            // underscore, so My  File%20A.rvt gives MY_FILE_A_RVT.
            Assert.Equal("PROJ\\ARCH\\MY_FILE_A_RVT", path.Key);
            // Both mappings cover this path, and Proj\Arch is chosen over Proj, so the match is
            // under Long.
            Assert.Equal(Path.Combine("Long", "My  File%20A.rvt"), FileSyncRelativePathBase.GetMappedFileMatch(path.Path, mappings));
            // With mappings and RemoveExtension set, the key is built from the mapped path without
            // its extension.
            Assert.Equal("LONG\\MY_FILE_A", path.GetKey(new PathKeyOptions { FolderMappings = mappings, RemoveExtension = true }));
            // a mapped folder takes in only its own files, not those of a folder whose name begins with its name
            Assert.Equal(Path.Combine("Short", "Archive\\Old.rvt"), FileSyncRelativePathBase.GetMappedFileMatch("Proj\\Archive\\Old.rvt", mappings));
            // Shortcuts begins with the mapping name Short but comes back unchanged, because only
            // a whole folder name matches.
            Assert.Equal("Shortcuts\\a.rvt", new FileSyncRelativeFilePath("Shortcuts\\a.rvt").GetPath(mappings));
            // Reading Key on an empty path throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new FileSyncRelativeFilePath("").Key);
        }

        /// <summary>
        /// Implements only IProjectFileAccessor, so a cast to any other accessor interface finds
        /// nothing.
        /// </summary>
        private class NullAccessor : IProjectFileAccessor
        {
            public string ProductName => "Null";
            public string Name => "Null";
            public bool Initialize(IDictionary<string, string> settings) => true;
            public bool InitializeProjectData(FileAccessorProjectData pData) => true;
            public bool TestReady() => true;
            public bool HasServerSettings => false;
            public string LastErrorMsg => "";
            public Action<string, bool> DefaultLogFunction { get; set; }
            public FilesDownloaded Download(DownloadData downloadData) => new FilesDownloaded();
        }

        [Fact]
        public void TypeCastGivesOnlyWhatTheAccessorImplements()
        {
            var accessor = new NullAccessor();

            // The same instance comes back when it implements the requested interface and null
            // comes back when it doesn't, while the AndThrow form throws ApplicationException
            // instead.
            Assert.Same(accessor, FileAccessorTypeCast.getFileAccessor<IProjectFileAccessor>(accessor));
            Assert.Null(FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorCreate>(accessor));
            Assert.Throws<ApplicationException>(() => FileAccessorTypeCast.getFileAccessorAndThrow<IProjectFileAccessorCreate>(accessor));
        }

        /// <summary>
        /// Compiled during the test: SampleAccessor is exported for composition and is ready only
        /// once Initialize receives a Server setting, while Probe runs in the child domain and
        /// stores the accessor list, the readiness and the log as domain data.
        /// </summary>
        private const string SampleAccessor = @"
using System; using System.Collections.Generic; using System.ComponentModel.Composition; using Clarity.FileAccessor;
[Export(typeof(IProjectFileAccessor))]
public class SampleAccessor : IProjectFileAccessor {
    bool _ready;
    public string ProductName { get { return ""Sample""; } }
    public string Name { get { return ""Sample""; } }
    public bool Initialize(IDictionary<string, string> settings) { _ready = settings.ContainsKey(""Server""); return _ready; }
    public bool InitializeProjectData(FileAccessorProjectData pData) { return true; }
    public bool TestReady() { return _ready; }
    public bool HasServerSettings { get { return true; } }
    public string LastErrorMsg { get { return """"; } }
    public Action<string, bool> DefaultLogFunction { get; set; }
    public FilesDownloaded Download(DownloadData downloadData) { return new FilesDownloaded(); }
}
public class Probe : MarshalByRefObject {
    public Probe() {
        var log = new List<string>();
        var manager = new ProjectFileAccessManager((m, e) => log.Add((e ? ""ERROR "" : """") + m));
        manager.initProjectFileAccessorPlugin(""sample"", new Dictionary<string, string> { { ""Server"", ""pw"" } });
        AppDomain.CurrentDomain.SetData(""accessors"", manager.GetProjectAccessorsAsString());
        AppDomain.CurrentDomain.SetData(""ready"", manager.GetProjectAccessor(""SAMPLE"") != null);
        AppDomain.CurrentDomain.SetData(""log"", string.Join(""\n"", log));
    }
}";

        // The manager loads accessors only from the libraries beside it whose names say they are file
        // accessors (not itself), logs a library that fails to load, and initializes an accessor by name.
        [Fact]
        public void ManagerLoadsOnlyFileAccessorLibraries()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A copy of the core library sits beside the plug-ins, so the test can check that the
            // manager doesn't add itself.
            string core = Path.Combine(dir, "Clarity.FileAccessor.dll");
            File.Copy(typeof(IProjectFileAccessor).Assembly.Location, core);
            string sample = Path.Combine(dir, "Sample.FileAccessor.dll");
            // The sample references the copied core library, so both load from the same folder in
            // the child domain.
            var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.ComponentModel.Composition.dll", core }, sample);
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options, SampleAccessor);
            Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Output.Cast<string>()));
            // The same library under a name without FileAccessor must not be picked up, so the
            // accessor list stays just Sample.
            File.Copy(sample, Path.Combine(dir, "Sample.Other.dll"));
            // A text file with an accessor's name, used to get the invalid-file entry in the log.
            File.WriteAllText(Path.Combine(dir, "Broken.FileAccessor.dll"), "not a library");

            // Setting ApplicationBase to the temporary folder makes it the base folder for the
            // child domain.
            var domain = AppDomain.CreateDomain("fa", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                // Constructing Probe in the child domain does all the work, and the results come
                // back only through GetData.
                domain.CreateInstanceFrom(sample, "Probe");
                string log = (string)domain.GetData("log");

                Assert.Equal("Sample", domain.GetData("accessors"));
                // Looking up SAMPLE in upper case finds the accessor that was initialized as
                // sample.
                Assert.True((bool)domain.GetData("ready"));
                Assert.Contains("ERROR Invalid file " + Path.Combine(dir, "Broken.FileAccessor.dll"), log);
                Assert.DoesNotContain("Adding library " + core, log);
            }
            finally
            {
                // Unloading the domain comes before deleting the folder, and an IOException from
                // the delete is ignored.
                AppDomain.Unload(domain);
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
