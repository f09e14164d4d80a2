/*
 * Tests for the BIM 360 helpers: path trimming and splitting, local cache lookup, id and urn
 * validation per region, project id checks, folder rules, the folder and project caches, and
 * document metadata XML. Each test builds its inputs in place and asserts the helper's result, so
 * no test depends on another. Only the cache-path test touches the disk, through write, inside the
 * temp folder that each test instance owns. NoTokens supplies a token store that never yields a
 * token, so the folder cache test can build a BIM360Api without one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.BIM360Utils;
using Clarity.BIM360Utils.Cache;
using Clarity.BIM360Utils.Metadata;
using Clarity.BIM360Utils.Models;
using Clarity.BIM360Utils.Validator;
using Clarity.OAuth;
using Clarity.SkyScraperApiProxy;
using Xunit;

namespace Clarity.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so every test gets
    /// its own temp folder and loses it afterwards.
    /// </summary>
    public class BIM360UtilsTests : IDisposable
    {
        /// <summary>
        /// The Guid in the name keeps folders of tests running in parallel apart.
        /// </summary>
        readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BIM360UtilsTests-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(_temp, true);

        // A sync or migrate task addresses its folders by a path typed in the task: slashes of
        // either kind, leading or trailing, name the same folder.
        [Fact]
        public void ProjectPathIsTrimmedAndSplitOnEitherSlash()
        {
            // Both slash kinds, leading and trailing, are mixed here: "\Project
            // Files/Models\Arch/" trims to "Project Files/Models/Arch" and splits into three
            // names.
            var path = new BIM360ProjectDetails.BIM360Path(@"\Project Files/Models\Arch/");
            Assert.Equal("Project Files/Models/Arch", path.Path);
            Assert.Equal(new[] { "Project Files", "Models", "Arch" }, path.Split);
            // A path of one slash trims to nothing, and Split is then null, not an empty array.
            Assert.Null(new BIM360ProjectDetails.BIM360Path("/").Split);

            // After SetRootFolder the path reports itself as the root folder and takes the docs
            // root's name.
            path.SetRootFolder();
            Assert.True(path.IsRootFolder);
            Assert.Equal(SkyScraperApiProject.DocsRootFolderName, path.RootFolderName);
        }

        // Publishing and migrating open the newest local copy of a cloud model, never the central cache's.
        [Fact]
        public void CachePathFindsTheNewestLocalCopyOutsideTheCentralCache()
        {
            // Three files share one guid name, aged two hours, one hour and none; the newest sits
            // under CentralCache, so the expected answer is the one-hour copy in "b".
            string guid = Guid.NewGuid().ToString();
            write(Path.Combine(_temp, "a", guid + ".rvt"), DateTime.Now.AddHours(-2));
            string newer = write(Path.Combine(_temp, "b", guid + ".rvt"), DateTime.Now.AddHours(-1));
            write(Path.Combine(_temp, "CentralCache", guid + ".rvt"), DateTime.Now);

            Assert.Equal(newer, BIM360Path.GetCachePath(guid, _temp));
            // An unknown guid and a missing search folder both give an empty string rather than
            // null or an exception.
            Assert.Equal("", BIM360Path.GetCachePath(Guid.NewGuid().ToString(), _temp));
            Assert.Equal("", BIM360Path.GetCachePath(guid, Path.Combine(_temp, "missing")));
        }

        [Fact]
        public void IdValidatorStripsTheAccountPrefixAndBuildsTheProjectAddress()
        {
            // The "b." prefix is stripped for the project guid, while the account guid keeps its
            // "a." prefix.
            Assert.Equal("1234", IdValidator.GetProjectGuid("b.1234"));
            Assert.Equal("a.1234", IdValidator.GetAccountGuid("a.1234"));
            Assert.Equal("https://docs.b360.autodesk.com/projects/1234/folders/f1", IdValidator.GetProjectUrn("b.1234", "f1"));
            // The prefix is matched whatever its case, an empty folder id drops the folder
            // segment, and an "a." id yields no address at all.
            Assert.Equal("https://docs.b360.autodesk.com/projects/1234", IdValidator.GetProjectUrn("B.1234", ""));
            Assert.Equal("", IdValidator.GetProjectUrn("a.1234", "f1"));
        }

        // Ids typed in a task (bare guids or urns of another region) become the urns of the project's region.
        [Fact]
        public void UrnValidatorFormsAndMendsUrnsForTheProjectRegion()
        {
            // The region is accepted in lower case. Bare ids gain the region prefix and their
            // kind: "co." for folders, "dm.lineage" for models, "vf." for tips.
            var emea = new IdtoUrnValidator(BIM360ProjectLookup.Get("b.1", "emea"));
            Assert.Equal("urn:adsk.wipemea:fs.folder:co.F1", emea.ValidateFolderId("F1", true));
            Assert.Equal("urn:adsk.wipemea:dm.lineage:M1", emea.ValidateModelUrn("M1", true));
            Assert.Equal("urn:adsk.wipemea:fs.file:vf.T1", emea.ValidateTipUrn("T1", true));
            // Urns of the US and Australian regions are rewritten to the EMEA prefix, keeping the
            // id.
            Assert.Equal("urn:adsk.wipemea:dm.lineage:M1", emea.ValidateModelUrn("urn:adsk.wipprod:dm.lineage:M1", true));
            Assert.Equal("urn:adsk.wipemea:dm.lineage:M1", emea.ValidateModelUrn("urn:adsk.wipprodanz:dm.lineage:M1", true));

            // "AUS" maps to the wipprodanz prefix, so an urn already carrying it comes back
            // unchanged.
            var apac = new IdtoUrnValidator(BIM360ProjectLookup.Get("b.1", "AUS"));
            Assert.Equal("urn:adsk.wipprodanz:dm.lineage:M1", apac.ValidateModelUrn("urn:adsk.wipprodanz:dm.lineage:M1", true));
            // Both the urn prefix and the "?version=" query are removed, leaving the bare id.
            Assert.Equal("M1", IdtoUrnValidator.GetModelIdOnly("urn:adsk.wipprod:fs.file:vf.M1?version=3"));
            Assert.Equal("urn:adsk.wipprod:dm.lineage:M1", SkyScraperApiModel.FormatUrn("M1", "US"));
        }

        [Fact]
        public void UrnValidatorRefusesBadInput()
        {
            // A null lookup and an unknown region fail in the validator's constructor; an empty
            // region fails earlier, in the lookup itself.
            Assert.Throws<InvalidProgramException>(() => new IdtoUrnValidator(null));
            Assert.Throws<InvalidProgramException>(() => new IdtoUrnValidator(BIM360ProjectLookup.Get("b.1", "MARS")));
            Assert.Throws<ArgumentNullException>(() => BIM360ProjectLookup.Get("b.1", ""));

            var us = new IdtoUrnValidator(BIM360ProjectLookup.Get("b.1", "US"));
            // With the second argument true, an empty urn and a urn of a foreign prefix throw;
            // with false the foreign urn passes unchanged.
            Assert.Throws<ApplicationException>(() => us.ValidateModelUrn("", true));
            Assert.Throws<ApplicationException>(() => us.ValidateFolderId("urn:adsk.other:fs.folder:co.F1", true));
            Assert.Equal("urn:adsk.other:fs.folder:co.F1", us.ValidateFolderId("urn:adsk.other:fs.folder:co.F1", false));
        }

        [Fact]
        public void ProjectDetailsValidateTheProjectId()
        {
            // Every project here is looked up in the US region, so only the id varies between the
            // checks.
            Func<string, BIM360ProjectDetails> details = id => new BIM360ProjectDetails { ProjLookupInfo = BIM360ProjectLookup.Get(id, "US") };
            details("b.1").Validate();
            Assert.Equal("Project ID is Empty!", Assert.Throws<ApplicationException>(() => details("").Validate()).Message);
            Assert.Throws<ApplicationException>(() => details("error").Validate());
            Assert.Throws<ApplicationException>(() => details("1234").Validate());
            // Details with no lookup info throw a NullReferenceException rather than an
            // ApplicationException.
            Assert.Throws<NullReferenceException>(() => new BIM360ProjectDetails().createBIM360ProjectNoRoot());
        }

        // Downloads skip the "Plans" top folder; migrations skip linked shared/consumed copies.
        [Fact]
        public void PathRulesRecogniseThePlansAndSharedFolders()
        {
            // "Plans" counts only as the top folder; under "Project Files" it does not.
            Assert.True(ValidatePaths.IsPlans(@"Plans\Level 1.pdf"));
            Assert.False(ValidatePaths.IsPlans(@"Project Files\Plans\Level 1.pdf"));
            // A "Consumed" folder counts as linked, while a folder whose name merely begins with
            // "Shared" does not.
            Assert.True(ValidatePaths.IsSharedConsumed("Project Files/Consumed/a.rvt"));
            Assert.False(ValidatePaths.IsSharedConsumed("Project Files/Sharedfolder/a.rvt"));
            Assert.False(ValidatePaths.IsBIM360ModelType(""));
            Assert.True(ValidatePaths.IsBIM360ModelType("application/vnd.autodesk.R360"));
            // Two guids mark a cloud workshared model; a first argument that is no guid does not.
            Assert.True(ValidatePaths.IsCloudWorkshared(Guid.NewGuid().ToString(), Guid.NewGuid().ToString()));
            Assert.False(ValidatePaths.IsCloudWorkshared("model", Guid.NewGuid().ToString()));
        }

        // The sync engine asks for folder ids by path for every file: a known folder is answered
        // from the cache, whatever the case and outer slashes, without asking the store.
        [Fact]
        public void FolderCacheAnswersKnownFoldersWithoutTheStore()
        {
            var api = new BIM360Api(new NoTokens());
            var project = SkyScraperApiProject.createBIM360ProjectNoRoot("b.1", "b.h", "Hub", "US", "P", "projects:autodesk.bim360:Project", "", false);
            var cache = new BIM360CreateFolderCache(api, project, (m, b) => { });
            // The id is stored under a path with outer slashes, and the lookups below use other
            // cases and no slashes.
            cache.AddFolderId("/Project Files/Sub/", "urn:f1");

            Assert.Equal("urn:f1", cache.GetFolderId("project files/sub"));
            Assert.True(cache.FolderExists("PROJECT FILES/SUB", false));
            // A path made only of slashes of either kind counts as empty.
            Assert.True(BIM360CreateFolderCache.IsEmptyPath(@"\/"));
        }

        [Fact]
        public void ProjectCacheRemembersInvalidProjectsAndLogsRevisits()
        {
            var cache = new BIM360ProjectCache();
            var log = new List<string>();
            // The first visit logs nothing; the revisit logs the project's name, and afterwards
            // "b.1" reads as visited and invalid.
            cache.LogIfVisitedBefore("b.1", "P1", false, log.Add);
            cache.LogIfVisitedBefore("b.1", "P1", true, log.Add);
            Assert.True(cache.VistedAndInvalid("b.1"));
            Assert.False(cache.VistedAndInvalid("b.2"));
            Assert.Equal(new[] { "Already visited BIM360 project : P1" }, log);
        }

        // Downloads write the file's document attributes beside it; the sync engine compares them.
        [Fact]
        public void MetadataXmlCarriesTheDocumentAttributes()
        {
            var meta = new BIM360DocumentMetadata
            {
                name = "A-101.pdf",
                title = "Plan",
                revisionNumber = 2,
                customAttributes = new List<BIM360CustomAttribute> { new BIM360CustomAttribute { id = 5, name = "Phase", value = "DD" } }
            }.Copy();

            // The arguments are the folder path, the copied metadata, the version on the document
            // and the file name, which becomes the Title.
            var xml = BIM360DocsXml.GetBIM360MetadataXml("Project Files/Sheets", meta, new BIM360MetadataOnDocument { Version = "3" }, "A-101.pdf");
            // Returns null when no parameter of that name exists, so a missing one fails the Equal
            // instead of throwing.
            Func<string, string> param = n => xml.SelectSingleNode($"/Document/BIM360Info/Parameter[@Name='{n}']")?.Attributes["Value"].Value;
            Assert.Equal("A-101.pdf", xml.DocumentElement.Attributes["Title"].Value);
            // The extension is taken from the file name, and the custom attribute "Phase" becomes
            // a parameter of its own name.
            Assert.Equal(".pdf", param("extension"));
            Assert.Equal("2", param("revisionNumber"));
            Assert.Equal("Project Files/Sheets", param("path"));
            Assert.Equal("3", param("version"));
            Assert.Equal("DD", param("Phase"));
            // "AUS" maps to "APAC", while "JPN" comes back as it was given.
            Assert.Equal("APAC", BIM360DocsSchema.GetRegion("AUS"));
            Assert.Equal("JPN", BIM360DocsSchema.GetRegion("JPN"));
        }

        /// <summary>
        /// Creates the parent folders and an empty file, then sets its write time, which is the age
        /// the cache lookup compares.
        /// </summary>
        static string write(string path, DateTime time)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            File.SetLastWriteTime(path, time);
            return path;
        }

        // A token store that holds no token.
        class NoTokens : ITokenDataAccess
        {
            public int NumberOfRetries { get; set; }
            public int WaitTimeInSeconds { get; set; }
            public string OAuthTokenIdentifier => "BIM360";
            /// <summary>
            /// The token is always reported invalid, and every get, save or refresh returns the
            /// same failed result.
            /// </summary>
            public bool HasInvalidToken => true;
            public bool GenerateTokenThroughWeb => false;
            public bool IsPrimary => true;
            public int TokenIdentifier => -1;
            public string PrintableInfo => "test token";
            public ITokenResult SaveAuthToken(IToken t) => GetAuthToken();
            public ITokenResult GetAuthToken() => new TokenResult { Success = false };
            public ITokenResult RefreshAuthToken(IToken currentToken) => GetAuthToken();
        }
    }
}
