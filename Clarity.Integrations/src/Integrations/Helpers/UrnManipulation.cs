using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarity.Integrations.Helpers
{
    public class UrnManipulation
    {
        private string _region;

        public UrnManipulation(string region)
        {
            _region = region;
        }

        public string ExtractBaseUrn(string urn)
        {
            // Strip off any garbage ?arguments
            string baseUrn = urn.Substring(urn.LastIndexOf(':') + 1).Split('?')[0];
            if (baseUrn.StartsWith("vf."))
            {
                baseUrn = baseUrn.Substring(3);
            }

            return baseUrn;
        }

        public string ValidateModelUrn(string modelId, bool throwOnError)
        {
            string fixedModelId = modelId;
            string validRegion = validRegionForId();

            if (string.IsNullOrEmpty(modelId))
            {
                throw new ApplicationException("No modelId to validate!");
            }

            if (!modelId.Contains("urn:"))
            {
                var defaultRegion = string.IsNullOrEmpty(validRegion) ? "wipprod" : validRegion;
                fixedModelId = "urn:adsk." + defaultRegion + ":dm.lineage:" + modelId;
            }
            else
            {
                fixedModelId = replaceInvalidRegions(modelId);
            }

            if (throwOnError && !IsFormattedUrn(fixedModelId))
            {
                throw new ApplicationException("Model Urn is not properly formatted: " + fixedModelId);
            }
            return fixedModelId;
        }

        private static readonly Dictionary<string, string> RegionToCode = new()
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

        private static readonly string[] RegionCodesToReplace =
        {
            "wipprod",
            "wipemea",
            "wipprodanz",
            "wips2nfl",
            "wips5jku",
            "wips9vkd",
            "wipsa3f7",
            "wips7bwc"
        };

        private string validRegionForId()
        {
            if (!RegionToCode.TryGetValue(_region.ToUpper(), out string code))
            {
                return "";
            }

            return code;
        }

        private string replaceInvalidRegions(string folderId)
        {
            string region = _region.ToUpper();

            if (!RegionToCode.TryGetValue(region, out string code))
            {
                return folderId;
            }

            if ((region == "APAC" || region == "AUS") && folderId.Contains("wipprodanz"))
            {
                // This check is done because the US and EMEA servers both support and contain files for "wipprodanz". But the check codes used to be written and setup so that data from the US would try to access "wipprod" and duplicate APAC projects would be treated as the APAC project.
                return folderId;
            }

            foreach (var regionCode in RegionCodesToReplace.OrderByDescending(c => c.Length))
            {
                if (folderId.Contains(regionCode) && regionCode != code)
                {
                    return folderId.Replace(regionCode, code);
                }
            }
            return folderId;
        }

        public bool IsFormattedUrn(string urn)
        {
            // Is this urn something we can work with?
            var isCorrectRegion = RegionCodesToReplace.Any(code => urn.StartsWith("urn:adsk." + code + ":")) || urn.StartsWith("urn:adsk.wipapac:");
            if (!isCorrectRegion)
            {
                return false;
            }

            // Is this the correct region urn for this server?
            var region = _region.ToUpper();
            if (!RegionToCode.TryGetValue(region, out string correctRegionCode))
            {
                return false;
            }

            bool isFormatted = urn.StartsWith("urn:adsk." + correctRegionCode + ":");
            if ((region == "APAC" || region == "AUS") && urn.StartsWith("urn:adsk.wipapac:"))
            {
                // While there are no org ids that use this any more, it is still possible they will in the future. 
                // This region shows up when you call the getProjectsbyURL (https://developer.api.autodesk.com/bim360/docs/v1/getProject.html)
                isFormatted = true;
            }

            return isFormatted;
        }
    }
}
