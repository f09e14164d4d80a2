/*
 * Builds the model object for one BIM 360 model from project and model details. Get first tries to
 * assemble the model locally through the builder when every detail is present and the URN
 * validates. Otherwise it validates the model ID and fetches the tip version through the API's
 * model utility. The ID validator is created on first use and shared by both paths.
 */
using System;
using Clarity.BIM360Utils.Models;
using Clarity.SkyScraperApiProxy;

namespace Clarity.BIM360Utils.Creators
{
    public class BIM360ApiModelCreator
    {
        readonly BIM360Api _bim360Api;
        readonly BIM360ProjectLookup _projectDetails;
        readonly BIM360ModelDetails _modelDetails;
        readonly Action<string,bool> _addToLog;
        IdtoUrnValidator _fileAccessorValidateIds;
        string _version;
        public BIM360ApiModelCreator(BIM360Api bim360Api,BIM360ProjectLookup projectDetails, BIM360ModelDetails modelDetails, Action<string, bool> addToLog)
        {
            _bim360Api = bim360Api;
            _modelDetails = modelDetails;
            _projectDetails = projectDetails;
            _addToLog = addToLog;
            _version = "";
        }

        public SkyScraperApiModel Get()
        {
            var model = createBIM360ModelDefault();
            if (model == null)
            {
                // Reached when a detail is missing or validation gave an empty URN; a version set
                // through SetVersion is not applied on this path.
                var modelId = getIdValidator().ValidateModelUrn(_modelDetails.ModelId, true);
                model = _bim360Api.GetModelUtil().GetModelTipVersion(_projectDetails.Id, modelId, _projectDetails.Region);
            }
            return model;
        }

        public void SetVersion(string version)
        {
            _version = version;
        }

        /// <summary>
        /// Returns null unless project ID, model ID, name and a non-empty validated URN are all
        /// present; a blank Name, for example, sends Get to the API lookup.
        /// </summary>
        private SkyScraperApiModel createBIM360ModelDefault()
        {
            if (string.IsNullOrEmpty(_projectDetails.Id))
                return null;
            if (string.IsNullOrEmpty(_modelDetails.ModelId))
                return null;
            if (string.IsNullOrEmpty(_modelDetails.Name))
                return null;
            var validUrn = getIdValidator().ValidateModelUrn(_modelDetails.ModelId, true);
            if (string.IsNullOrEmpty(validUrn))
                return null;

            var bldr = BIM360ModelBuilder.GetBuilder(_projectDetails.Id, _modelDetails.ModelId,
                                                              validUrn,
                                                              _modelDetails.Name,
                                                              _projectDetails.Region);

            var model = new BIM360ModelCreator(bldr).GetModel();
            // An empty version leaves whatever version the builder set.
            if (!string.IsNullOrEmpty(_version))
                model.Version = _version;
            return model;
        }

        IValidateIds getIdValidator()
        {
            if (_fileAccessorValidateIds != null)
                return _fileAccessorValidateIds;
            _fileAccessorValidateIds = new IdtoUrnValidator(_projectDetails);
            return _fileAccessorValidateIds;
        }

    }
}
