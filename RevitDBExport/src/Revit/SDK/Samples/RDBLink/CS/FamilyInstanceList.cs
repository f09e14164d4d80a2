/*
 * Exports family instances: CanAppend admits only FamilyInstance, and PopulateDbRow writes
 * identity, type, phase, mark, comments, owner references, location and rotation.
 * GetElementLocation reduces an instance's location to one point. It uses the location point, the
 * midpoint of a location curve, or the spatial calculation point. For families with the room
 * calculation point enabled, it replaces that point with the family's stored offset mapped through
 * the instance transform. The offset for each family is kept in the public static
 * _spatialElementOffsets dictionary. lookupSpatialOffset fills it by opening the family document,
 * so each family is opened at most once and the cache is shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Autodesk.Revit;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

using Autodesk.Revit.UI;

using RevitDBExport;

namespace Revit.SDK.Samples.RDBLink.CS
{
    public class FamilyInstanceList : ElementList
    {
        protected override bool CanAppend(Element element)
        {
            return element is FamilyInstance;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            // This relies on CanAppend having admitted only FamilyInstance; for any other element
            // fi is null and fi.Symbol below throws.
            FamilyInstance fi = element as FamilyInstance;

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(element);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_CST_ElementId")] = GetElementId(element);
            row[APIObjectList.ColumnRes("ColN_CST_ElementGuid")] = element.UniqueId;
            row[APIObjectList.ColumnRes("ColN_BP_DESIGN_OPTION_ID")] = GetUniqueIdValue(element.DesignOption);
            row[APIObjectList.ColumnRes("ColN_CST_FamilyTypeId")] = GetUniqueIdValue(fi.Symbol);
            row[APIObjectList.ColumnRes("ColN_CST_PhaseCreatedId")] = GetUniqueIdValue(element.CreatedPhaseId);

            // The phase element is fetched so that its sequence number can be exported next to its
            // id.
            Element phaseCreated = APIObjectList.ActiveDocument.GetElement(element.CreatedPhaseId);
            row[APIObjectList.ColumnRes("ColN_CST_PhaseCreatedSeq")] = GetParameterValueInt(phaseCreated, BuiltInParameter.PHASE_SEQUENCE_NUMBER);

            row[APIObjectList.ColumnRes("ColN_CST_PhaseDemolishedId")] = GetUniqueIdValue(element.DemolishedPhaseId);
            // For an element that was never demolished, DemolishedPhaseId is invalid, so
            // GetElement returns null and that null is passed to GetParameterValueInt.
            Element phaseDemolished = APIObjectList.ActiveDocument.GetElement(element.DemolishedPhaseId);
            row[APIObjectList.ColumnRes("ColN_CST_PhaseDemolishedSeq")] = GetParameterValueInt(phaseDemolished, BuiltInParameter.PHASE_SEQUENCE_NUMBER);

            row[APIObjectList.ColumnRes("ColN_CST_Mark")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_MARK);
            row[APIObjectList.ColumnRes("ColN_CST_Comments")] = GetParameterValueString(element, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);

            row[APIObjectList.ColumnRes("ColN_CST_Level")] = GetUniqueIdValue(element.LevelId);
            row[APIObjectList.ColumnRes("ColN_CST_GroupId")] = GetUniqueIdValue(element.GroupId);
            row[APIObjectList.ColumnRes("ColN_CST_AssemblyId")] = GetUniqueIdValue(element.AssemblyInstanceId);
            row[APIObjectList.ColumnRes("ColN_CST_View")] = GetUniqueIdValue(element.OwnerViewId);

            // Without a Location the coordinate and rotation columns are not written at all.
            if (fi.Location != null)
            {
                XYZ orig = GetElementLocation(fi);
                // GetElementLocation can still return null, for example when the location is
                // neither a point nor a curve and no calculation point applies.
                if (orig != null)
                {
                    row[APIObjectList.ColumnRes("ColN_CST_Xcoord")] = orig.X;
                    row[APIObjectList.ColumnRes("ColN_CST_Ycoord")] = orig.Y;
                    row[APIObjectList.ColumnRes("ColN_CST_Zcoord")] = orig.Z;
                }

                // Rotation is read only for rotatable, point-based instances. It is read inside a
                // try: a failure is logged, the column stays unset and the rest of the row is
                // kept.
                if (fi.CanRotate)
                {
                    LocationPoint locPoint = fi.Location as LocationPoint;
                    if (null != locPoint)
                    {
                        try
                        {
                            row[APIObjectList.ColumnRes("ColN_CST_Rotation")] = locPoint.Rotation;
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLine("NOTE: Unable to get rotation for " + element.Category?.Name + ": " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Later steps override earlier ones, in this order: location point, curve midpoint,
        /// spatial calculation point, stored family offset. The result is null only when Location
        /// is null, or when no step produced a point. For a curve from (0,0,0) to (10,4,2), the
        /// point is (5,2,1).
        /// </summary>
        static public XYZ GetElementLocation(FamilyInstance fi)
        {
            if (fi.Location != null)
            {
                XYZ orig = null;
                LocationPoint loc = fi.Location as LocationPoint;
                if (null != loc)
                {
                    orig = loc.Point;
                }
                LocationCurve curve = fi.Location as LocationCurve;
                if (curve != null)
                {
                    XYZ e1 = curve.Curve.GetEndPoint(0);
                    XYZ e2 = curve.Curve.GetEndPoint(1);
                    // This is the arithmetic midpoint of the two curve end points, not the point
                    // at mid-length along the curve.
                    orig = new XYZ((e1.X + e2.X) / 2, (e1.Y + e2.Y) / 2, (e1.Z + e2.Z) / 2);
                }

                // The following code fetches the calculation point location for spatial elements.
                if (fi.HasSpatialElementCalculationPoint)
                {
                    // If reading the calculation point fails, the error is logged and orig keeps
                    // the location point or curve midpoint.
                    try
                    {
                        orig = fi.GetSpatialElementCalculationPoint();
                    }
                    catch (Exception calcPointException)
                    {
                        Logger.WriteLine("NOTE: unable to get spatial element calculation point for " + fi.Name + ": " + calcPointException.Message);
                    }
                }


                // Handle case where there is a spatial offset due to status parameter.
                FamilySymbol fs = fi.Document.GetElement(fi.GetTypeId()) as FamilySymbol;
                // The instance's type leads to its Family. If the type is not a FamilySymbol, the
                // point computed so far is returned.
                if (null != fs)
                {
                    Family fam = fs.Family;
                    if (null != fam)
                    {
                        // A key that is present means the family was already examined; a null
                        // value records that it has no usable offset.
                        if (_spatialElementOffsets.ContainsKey(fam.Id.ToLong()))
                        {
                            if (null == _spatialElementOffsets[fam.Id.ToLong()]) // family doesn't support a different spatial offset from actual spatial element location, so
                            {
                                return orig; // present unmodified location
                            }

                            // The stored offset is in family coordinates and the instance
                            // transform maps it into the model. For example, an offset (1,0,0) on
                            // an instance rotated 90° about Z with origin (5,5,0) becomes (5,6,0).
                            orig = fi.GetTransform().OfPoint(_spatialElementOffsets[fam.Id.ToLong()]); // family has a stored spatial offset, so apply it here.
                        }
                        else
                        {
                            // The family's ROOM_CALCULATION_POINT parameter acts as a switch. When
                            // it is missing or 0, null is cached so the family is not checked
                            // again.
                            Parameter pStatus = fam.get_Parameter(BuiltInParameter.ROOM_CALCULATION_POINT);
                            if (null == pStatus || pStatus.AsInteger() == 0) // not a spatial family, or is not enabled, so store null 
                            {
                                _spatialElementOffsets.Add(fam.Id.ToLong(), null);
                                return orig; // and return orig location.
                            }

                            // A failed lookup returns null, and that null is cached too. Later
                            // instances of the family then take the early return above without
                            // reopening the family.
                            XYZ cpt = lookupSpatialOffset(fam);
                            _spatialElementOffsets.Add(fam.Id.ToLong(), cpt);
                            if (null == cpt)
                            {
                                return orig;
                            }
                            orig = fi.GetTransform().OfPoint(cpt);
                        }
                    }
                }

                return orig;
            }

            // An instance without a Location yields null.
            return null;
        }

        /// <summary>
        /// Opens the family with EditFamily, reads the first SpatialElementCalculationPoint and
        /// returns its Position in family coordinates. A non-editable family, a family without the
        /// point, or any other failure is logged, and the method returns null. The finally block
        /// closes the opened family document without saving, even after the return in the try.
        /// Errors while closing are logged separately, so they do not change the returned value.
        /// </summary>
        private static XYZ lookupSpatialOffset(Family fam)
        {
            Document origDoc = null;
            try
            {
                if (!fam.IsEditable)
                {
                    throw new ApplicationException("The family is not editable!!");
                }
                origDoc = fam.Document.EditFamily(fam);
                FilteredElementCollector cpts = new FilteredElementCollector(origDoc);
                cpts.OfClass(typeof(SpatialElementCalculationPoint));
                // If the family holds more than one calculation point, only the first one found by
                // the collector is used.
                SpatialElementCalculationPoint scpt = cpts.FirstElement() as SpatialElementCalculationPoint;
                if (null != scpt)
                {
                    return scpt.Position;
                }
                throw new ApplicationException("Did not find expected Room Calculation Point in family!");
            }
            catch (Exception spatialLookupException)
            {
                Logger.WriteException("Error retrieving Room Calculation Point: " + APIObjectList.ActiveDocumentTitle + " / fam: " + fam.FamilyCategory.Name + ": " + fam.Name, spatialLookupException);
                return null;
            }
            finally
            {
                try
                {
                    if (null != origDoc)
                    {
                        origDoc.Close(false);
                    }
                }
                catch (Exception closeException)
                {
                    Logger.WriteException("Error when trying to close family opened to retrieve Room Calculation Point: " + fam.Name, closeException);
                }
            }
        }

        /// <summary>
        /// Keyed by family id as a long. A non-null value is the offset in family coordinates, null
        /// means "examined, no offset", and a missing key means "not yet examined".
        /// </summary>
        public static Dictionary<long, XYZ> _spatialElementOffsets = new Dictionary<long, XYZ>();
    }
}
