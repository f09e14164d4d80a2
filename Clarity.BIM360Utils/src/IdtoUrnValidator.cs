/*
 * Turns bare folder, model and tip ids into URNs for the project's region, and rewrites the region
 * code inside existing URNs so it matches the project. On every call, the Region from the
 * BIM360ProjectLookup given at construction is upper-cased and looked up in RegionToCode. The
 * resulting code is used to build, rewrite and check URNs. Each Validate method first builds or
 * rewrites the URN. Then, when throwOnError is set, it checks the result with IsFormattedUrn and
 * throws ApplicationException on failure.
 */
namespace Clarity.BIM360Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Clarity.BIM360Utils.Models;                       
    using Clarity.SkyScraperApiProxy;

    public class IdtoUrnValidator : IValidateIds
    {
        /// <summary>
        /// Only Region is read from this lookup. It is upper-cased at each use, so region matching
        /// is case-insensitive.
        /// </summary>
        private readonly BIM360ProjectLookup _projectDetails;

        public IdtoUrnValidator(BIM360ProjectLookup projectDetails)
        {
            _projectDetails = projectDetails;

            if (projectDetails == null)
            {
                throw new InvalidProgramException("Invalid project details specified for Urn Validation!");
            }

            // Regions are checked against BIM360Consts.ValidRegions, which is a separate list from
            // RegionToCode. A region accepted here may still have no code. In that case the
            // Validate methods build URNs with wipprod, leave existing URNs unchanged, and
            // IsFormattedUrn returns false.
            if (!BIM360Consts.ValidRegions.Contains(_projectDetails.Region.ToUpper()))
            {
                throw new InvalidProgramException($"Invalid Region '{_projectDetails.Region}' specified for Urn Validation!");
            }
        }

        /// <summary>
        /// Maps upper-cased region names to the code that follows urn:adsk. in a URN. APAC and AUS
        /// share one code.
        /// </summary>
        private static readonly Dictionary<string, string> RegionToCode = new Dictionary<string, string>()
            {
                { "US", "wipprod" }, 
                { "EMEA", "wipemea" }, 
                { "APAC", "wipprodanz" }, 
                { "AUS", "wipprodanz" }, 
                { "JPN", "wips2nfl" }, 
                { "DEU", "wips5jku" }, 
                { "IND", "wips9vkd" }, 
                { "GBR", "wipsa3f7" }, 
                { "CAN", "wips7bwc" }
            };

        /// <summary>
        /// Every code that RegionToCode can produce, each listed once. IsFormattedUrn requires a
        /// URN to start with one of these or with wipapac. replaceInvalidRegions swaps whichever of
        /// these it finds first.
        /// </summary>
        private static readonly string[] RegionCodesToReplace = {
                "wipprod", 
                "wipemea", 
                "wipprodanz", 
                "wips2nfl", 
                "wips5jku", 
                "wips9vkd", 
                "wipsa3f7", 
                "wips7bwc"
            };

        /// <summary>
        /// Validates that the folder is the proper urn needed or returns the proper urn 
        /// based upon folder guid
        /// </summary>
        public string ValidateFolderId(string folderId, bool throwOnError)
        {
            var region = validRegionForId();
            if (string.IsNullOrEmpty(folderId))
            {
                throw new ApplicationException("No folder to validate!");
            }
            // Anything without urn: is treated as a bare id. For region US, id abc becomes
            // urn:adsk.wipprod:fs.folder:co.abc.
            if (!folderId.Contains("urn:"))
            {
                var regionCode = string.IsNullOrEmpty(region) ? "wipprod" : region;
                folderId = "urn:adsk." + regionCode + ":fs.folder:co." + folderId;
            }
            else
            {
                // An existing URN keeps its type and id; only its region code may change.
                folderId = replaceInvalidRegions(folderId);
            }

            // With throwOnError false, the result is returned even when it would fail the format
            // check.
            if (throwOnError && !IsFormattedUrn(folderId))
            {
                throw new ApplicationException("Folder Urn is not properly formatted: " + folderId);
            }

            return folderId;
        }

        /// <summary>
        /// Validates that the model is the proper urn needed or returns the proper 
        /// urn based upon model guid
        /// </summary>
        public string ValidateModelUrn(
            string modelId,
            bool throwOnError)
        {
            var urn = modelId;
            var region = validRegionForId();
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ApplicationException("No modelId to validate!");
            }

            if (!modelId.Contains("urn:"))
            {
                var regionCode = string.IsNullOrEmpty(region) ? "wipprod" : region;
                // For region EMEA, model id abc becomes urn:adsk.wipemea:dm.lineage:abc.
                urn = "urn:adsk." + regionCode + ":dm.lineage:" + modelId;
            }
            else
            {
                // Existing URNs only have their region segment swapped, the same way as folder
                // URNs.
                urn = replaceInvalidRegions(modelId);
            }

            if (throwOnError && !IsFormattedUrn(urn))
            {
                throw new ApplicationException("Model Urn is not properly formatted: " + urn);
            }

            return urn;
        }

        /// <summary>
        /// Validates that the tip version is the proper urn needed or returns the proper 
        /// urn based upon tip guid
        /// </summary>
        public string ValidateTipUrn(string tipUrn, bool throwOnError)
        {
            var urn = tipUrn;
            var region = validRegionForId();
            if (string.IsNullOrEmpty(tipUrn))
            {
                throw new ApplicationException("No tip id to validate!");
            }

            if (!tipUrn.Contains("urn:"))
            {
                var regionCode = string.IsNullOrEmpty(region) ? "wipprod" : region;
                // Tip ids get the fs.file:vf. prefix, so for AUS, abc becomes
                // urn:adsk.wipprodanz:fs.file:vf.abc.
                urn = "urn:adsk." + regionCode + ":fs.file:vf." + tipUrn;
            }
            else
            {
                urn = replaceInvalidRegions(tipUrn);
            }

            if (throwOnError && !IsFormattedUrn(urn))
            {
                throw new ApplicationException("Tip Urn is not properly formatted: " + urn);
            }

            return urn;
        }

        /// <summary>
        /// Parse the urn and extract the model id portion if it's a full urn - otherwise returns the urn
        /// </summary>
        public static string GetModelIdOnly(string urn)
        {
            // The URN is split on colon, dot and question mark, and the last piece is taken, or
            // the piece before it when the last starts with version. For
            // urn:adsk.wipprod:fs.file:vf.abc?version=2 the pieces end with abc and version=2, so
            // abc is returned. A null urn falls into the catch and is returned as null.
            try
            {
                var ids = urn.Split(new char[] { ':', '.', '?' });
                var length = ids.GetLength(0);
                return ids[length - 1].StartsWith("version") ? ids[length - 2] : ids[length - 1];
            }
            catch (Exception)
            {
                return urn;
            }
        }

        /// <summary>
        /// Passes only when the URN's prefix code equals the project's region code. For example, an
        /// EMEA project with urn:adsk.wipprod:dm.lineage:abc passes the first test but fails the
        /// region match, so the result is false. A region with no code always gives false.
        /// </summary>
        public bool IsFormattedUrn(string urn)
        {
            if (!RegionCodesToReplace.Any(code => urn.StartsWith("urn:adsk." + code + ":")) && !urn.StartsWith("urn:adsk.wipapac:"))
            {
                return false; // bad urn type
            }
            
            var regionForTask = _projectDetails.Region.ToUpper();
            if (!RegionToCode.TryGetValue(regionForTask, out string validCode))
            {
                return false; // unsupported region
            }
            
            var formatted = urn.StartsWith("urn:adsk." + validCode + ":");

            // For APAC or AUS, a wipapac prefix is also accepted, even though RegionToCode gives
            // wipprodanz for both.
            if (regionForTask == "APAC" || regionForTask == "AUS") // could be differnt depending on what was used getting back urn ... back compat and 
            {                                                                                   
                if (urn.StartsWith("urn:adsk.wipapac:"))
                {
                    formatted = true;
                }
            }

            return formatted;
        }

        /// <summary>
        /// Returns the project's region code, or an empty string when the region has no entry;
        /// callers then substitute wipprod.
        /// </summary>
        private string validRegionForId()
        {
            if (!RegionToCode.TryGetValue(_projectDetails.Region.ToUpper(), out string validCode))
            {
                return "";
            }

            return validCode;
        }

        /// <summary>
        /// Replaces the first listed code found between a dot and a colon, and every occurrence of
        /// that segment is swapped. For an EMEA project, urn:adsk.wipprod:dm.lineage:abc becomes
        /// urn:adsk.wipemea:dm.lineage:abc. A URN that holds only the correct code, or none of the
        /// listed codes (such as a wipapac URN), comes back unchanged.
        /// </summary>
        private string replaceInvalidRegions(string folderId)
        {
            var regionForTask = _projectDetails.Region.ToUpper();
            if (!RegionToCode.TryGetValue(regionForTask, out var validCode))
            {
                return folderId; // unsupported region
            }

            if (regionForTask == "APAC" || regionForTask == "AUS") // could be differnt depending on what was used getting back urn ... back compat and 
            {                                                                                   // people who don't know how to use Autodesk Web Service APIs
                // For APAC and AUS, a URN containing wipprodanz is returned at once without
                // scanning for other codes.
                if (folderId.Contains("wipprodanz"))
                {
                    return folderId;
                }
            }

            foreach (string regionCode in RegionCodesToReplace)
            {
                if (folderId.Contains("." + regionCode + ":"))
                {
                    if (regionCode != validCode)
                    {
                        return folderId.Replace("." + regionCode + ":", "." + validCode + ":");
                    }
                }
            }

            return folderId;
        }
    }
}
