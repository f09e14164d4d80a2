/*
 * Builds, per export table, the set of SQL columns that the model's element parameters need, on
 * top of the tables the partial class already registers. The constructor fixes the export type,
 * sets up the tables, and then grows their column lists in a fixed order. That order is shared
 * parameter bindings, one sample element of a few categories, title block family parameters,
 * configured fields, and then either every schedulable field or the fields of existing schedules.
 * Every column goes through addColumnToTable, which cleans the name, checks it against SQL rules
 * and drops case-insensitive duplicates. Because of this, the first source to add a name decides
 * its data type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Clarity.RevitTaskUtils;
using Revit.SDK.Samples.RDBLink.CS;
using RevitDBExport;
using static RevitDBExport.DBExportType;

namespace Revit.SDK.Samples.RDBLink.CS
{
	public partial class TableInfoSet : Dictionary<string, TableInfo>
	{
		#region Custom Code

		/// <summary>
		/// Chooses minimal or full export; Register and RegisterCustom ask it whether each table's
		/// elements are processed.
		/// </summary>
		private DBExportType _dbType;

		/// <summary>
		/// Table ids passed to RegisterCustom, in registration order.
		/// </summary>
		private List<string> _customTableIds = new List<string>();

		public List<string> CustomTableIds { get => _customTableIds; set => _customTableIds = value; }

		/// <summary>
		/// The export type is read first because the tables that are set up next get their
		/// ProcessElements flag from it. Tables must exist before InitializeExtraColumns runs,
		/// since columns are only ever added to tables already in the dictionary.
		/// </summary>
		public TableInfoSet (Document document, string server = "")
		{
			_dbType = new DBExportType(TaskPlugin.GetTaskParameter("Minimal Database Export?", false) ? DBExportTypes.dbTypeMinimal : DBExportTypes.dbTypeAll);
			InitializeAllTableInfos(server);
			InitializeExtraColumns(document);
		}


		/// <summary>
		/// Accepts a name only if it is non-empty, at most 128 characters, and made only of
		/// letters, decimal digits, '_', '-' or '.'. For example, "Cost$" is rejected because '$'
		/// is a currency symbol, and "Level2" passes. The loop keeps scanning after a bad character
		/// but the result is already false.
		/// </summary>
		private bool IsSQLAllowed(string columnName)
		{
			if (columnName == null || columnName.Length == 0)
			{
				return false;
			}
			bool returnValue = true;
			if (columnName.Length > 128) // SQL Column names can be a maximum of 128 characters each
			{
				Logger.WriteLine("=> Column Name: " + columnName + " is too long - 128 char max, this is " + columnName.Length);
				return false;
			}
			char[] chars = columnName.ToCharArray();
			foreach (char c in chars)
			{
				UnicodeCategory category = char.GetUnicodeCategory(c);
				if (!(
				category == UnicodeCategory.UppercaseLetter
				|| category == UnicodeCategory.LowercaseLetter
				|| category == UnicodeCategory.OtherLetter
				|| category == UnicodeCategory.TitlecaseLetter
				|| category == UnicodeCategory.DecimalDigitNumber
				|| c == '_' || c == '-' || c == '.'
				))
				{
					returnValue = false;
				}
			}
			return returnValue;
		}


		/// <summary>
		/// Adds a column for every shared or project parameter binding to the table of each bound
		/// category. It then runs the other column sources in order. A name added earlier keeps its
		/// type, because later sources skip duplicates.
		/// </summary>
		private void InitializeExtraColumns (Document revitDocument)
		{
			DefinitionBindingMapIterator iter = revitDocument.ParameterBindings.ForwardIterator();
			iter.Reset();
			while (iter.MoveNext())
			{
				// Bindings that are not ElementBinding are skipped; the TypeBinding test below
				// picks the type or instance table key.
				ElementBinding elem = iter.Current as ElementBinding;
				if (elem != null)
				{
					string columnName = null;
					ForgeTypeId dataType = SpecTypeId.String.Text;
					// Reading the definition's name or data type can throw; any failure skips just
					// this binding, and the default Text type is never used for it.
					try
					{
						columnName = iter.Key.Name;
						if (string.IsNullOrEmpty(columnName))
						{
							continue;
						}
						dataType = iter.Key.GetDataType();
					}
					catch
					{
						continue;
					}

					// Names over 128 characters are dropped here before the category loop, so the
					// log shows the parameter once rather than once per category.
					if (columnName.Length > 128 // SQL Column names can be a maximum of 128 characters each
					)
					{
						Logger.WriteLine("Parameter: " + columnName + " is too long to use as a SQL Column. 128 characters max (this is " + columnName.Length.ToString() + ")");
						continue;
					}
					DataType columnType = DatabaseConfig.GetDataType(dataType);
					foreach (Category cat in elem.Categories)
					{
						if (cat == null)
						{
							continue;
						}
						// A category whose key is not in the set, meaning no table for it, gets no
						// column.
						string tableKey = RDBResource.GetTableKey(cat, elem is TypeBinding);
						if (ContainsKey(tableKey))
						{
							TableInfo ti = this[tableKey];
							addColumnToTable(ti, columnName, columnType);
						}
					}
				}
			}

			// Addition of Extra default Columns by element
			AddExtraColumnsByElement(revitDocument, BuiltInCategory.OST_Rooms);
			AddExtraColumnsByElement(revitDocument, BuiltInCategory.OST_ProjectInformation);
			AddExtraColumnsByElement(revitDocument, BuiltInCategory.OST_Sheets);

			// Addition of Extra default columns based on family parameters of existing instances
			AddExtraColumnsForFamilies(revitDocument, BuiltInCategory.OST_TitleBlocks, FamilyParamOption.Both);

			// Addition of Extra Column Parameters based on config
			AddExtraColumnsByConfig(revitDocument);

			// "Extra" is the default. "Exhaustive" builds temporary schedules for every category,
			// "Basic" adds nothing more, and any other value is only logged.
			string paramOption = TaskPlugin.GetTaskParameter("Parameter Extraction Option", "Extra");
			switch (paramOption)
			{
			case "Exhaustive":
				AddExtraColumnsBySchedulableFields(revitDocument);
				break;
			case "Extra":
				AddExtraColumnsByExistingSchedules(revitDocument);
				break;
			case "Basic":
				break;
			default:
				Logger.WriteLine("Unknown ParameterExtraction option: " + paramOption);
				break;
			}
		}
		/// <summary>
		/// For each built-in category with a table whose elements are processed, this creates a
		/// throwaway schedule to list every schedulable field. A field becomes a column only if at
		/// least one element or its type really has a parameter with that name. All schedules are
		/// created inside one transaction that is always rolled back, so the document is left
		/// unchanged.
		/// </summary>
		private void AddExtraColumnsBySchedulableFields (Document doc)
		{
			Logger.WriteLine("Adding extra columns by schedulable fields...");
			Transaction trans = null;
			string catName = string.Empty;
			try
			{
				// ViewSchedule.CreateSchedule needs an open transaction; the finally block rolls
				// it back instead of committing.
				trans = new Transaction(doc, "Temp Create Schedules");
				trans.Start();
				foreach (Category c in doc.Settings.Categories)
				{
					int extraCount = 0;

					// Only categories with an id value of zero or below are considered.
					if (c.Id.Value <= 0)
					{
						catName = c.Name;
						string keyInst = RDBResource.GetTableKey(c, true);
						string keyType = RDBResource.GetTableKey(c, false);
						// tiInst holds the table under GetTableKey(c, false) and tiType the one
						// under GetTableKey(c, true).
						if (ContainsKey(keyInst) || ContainsKey(keyType))
						{
							TableInfo tiInst = null;
							TableInfo tiType = null;
							if (ContainsKey(keyType))
							{
								tiInst = this[keyType];
							}
							if (ContainsKey(keyInst))
							{
								tiType = this[keyInst];
							}
							// The category is skipped only when neither table exists with
							// ProcessElements set; one processed table is enough to go on.
							if (tiInst == null || !tiInst.ProcessElements)
							{
								if (tiType == null || !tiType.ProcessElements)
								{
									Logger.WriteLine(" => Tables corresponding to this schedule are not being processed.");
									continue;
								}
							}
							ViewSchedule sched = null;
							try
							{
								// Categories Revit cannot schedule are skipped before
								// CreateSchedule is attempted.
								if (!ViewSchedule.IsValidCategoryForSchedule(c.Id))
								{
									continue;
								}

								if (c.Id.IsBuiltInCategory(BuiltInCategory.OST_Areas))
								{
									// Area schedules can only be created for an area scheme. So we need to make this extra call here.
									FilteredElementCollector collector = new FilteredElementCollector(doc);
									collector.OfCategory(BuiltInCategory.OST_AreaSchemes);
									ElementId firstRoomId = collector.FirstElementId();
									if (firstRoomId.IsPositive())
									{
										// Uses the first area scheme found in the document; with
										// no area scheme no schedule is made for areas.
										sched = ViewSchedule.CreateSchedule(doc, c.Id, firstRoomId);
									}
								}
								else
								{
									sched = ViewSchedule.CreateSchedule(doc, c.Id);
								}
							}
							catch
							{
								// User Could not create a legit schedule for this field,  so we skip it.
								continue;
							}
							if (sched == null)
							{
								continue;
							}
							IList<SchedulableField> schedFields = sched.Definition.GetSchedulableFields();
							IList<Element> collectedElementsForCat = null;
							ScheduleFieldType collectedFieldType = ScheduleFieldType.Instance;
							TableInfo tableinfo = null;
							foreach (SchedulableField field in schedFields)
							{
								// Excluding ElementID which is returned as a schedulableField, but actually we do store this...
								if (!field.ParameterId.IsNegative()) //These are actually Revit ParamIDs - which tell you what type of parameter/field it is (eg ElementID)
								{
									switch (field.FieldType)
									{
									case ScheduleFieldType.Instance:
										tableinfo = tiInst;
										break;
									case ScheduleFieldType.ElementType:
										tableinfo = tiType;
										break;
									default:
										continue;
									}
									if (tableinfo != null)
									{
										string parameterName = field.GetName(doc);
										if (!string.IsNullOrEmpty(parameterName))
										{
											if (parameterName.Length > 128)
											{
												// SQL Column names can be a maximum of 128 characters each
												Logger.WriteLine("Category: " + c.Name + ": Schedulable Field: " + parameterName + " is too long to use as a SQL Column name. 128 characters max, this is " + parameterName.Length.ToString());
											}
											else
											{
												// Checks the cleaned column name, as
												// addColumnToTable will store it, so a field already
												// present is not searched for again.
												string columnName = getColumnNameFromParameter(parameterName);
												if (!tableinfo.ContainsColumn(columnName))
												{
													// Find at LEAST one element that contains the named parameter (we don't want to include something that doesn't actually have a value for this parameter)
													if (collectedElementsForCat == null || collectedFieldType != field.FieldType)
													{
														collectedFieldType = field.FieldType;
														FilteredElementCollector dbElements = new FilteredElementCollector(doc);
														dbElements.OfCategoryId(sched.Definition.CategoryId);
														if (field.FieldType == ScheduleFieldType.Instance)
														{
															dbElements.WhereElementIsNotElementType();
														}
														if (field.FieldType == ScheduleFieldType.ElementType)
														{
															dbElements.WhereElementIsElementType();
														}
														collectedElementsForCat = dbElements.ToElements();
													}
													bool parameterExists = false;
													bool requireTypeTable = false;
													// Only the first element of each type is inspected,
													// so a type shared by many instances costs one
													// lookup. Elements with no positive type id are
													// always inspected.
													HashSet<long> typeIdsSeen = new HashSet<long>();
													Parameter param = null;
													foreach (Element elem in collectedElementsForCat)
													{
														ElementId elemTypeId = elem.GetTypeId();
														if (elemTypeId.IsPositive())
														{
															if (typeIdsSeen.Contains(elemTypeId.ToLong()))
															{
																continue;
															}
															typeIdsSeen.Add(elemTypeId.ToLong());
														}
														param = elem.LookupParameter(parameterName);
														if (param != null)
														{
															parameterExists = true;
															break;
														}
														else if (field.FieldType == ScheduleFieldType.Instance && elemTypeId.ToLong() > 0)
														{
															param = doc.GetElement(elemTypeId).LookupParameter(parameterName);
															if (param != null)
															{
																parameterExists = true;
																requireTypeTable = true;
																break;
															}
														}
													}
													if (parameterExists)
													{
														if (requireTypeTable)
														{
															tableinfo = tiType;
															if (tableinfo == null)
															{
																// We don't have a "Type" form of the table, so the field is skipped
																continue;
															}
														}
														// The column's type and name come from the Parameter
														// found, not the schedule field, so a field is named
														// by the parameter's definition.
														DataType dataType = DatabaseConfig.GetDataType(param.Definition.GetDataType());
														// extraCount only counts columns really added, so a
														// duplicate name under different case is not
														// counted.
														if (addColumnToTable(tableinfo, param.Definition.Name, dataType))
														{
															extraCount++;
														}
													}
												}
											}
										}
									}
								}
							}
							if (extraCount > 0)
							{
								Logger.WriteLine("Added " + extraCount.ToString() + " more parameters for category: " + catName);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.WriteException("Problem while extracting additional columns from schedulable fields. Category: " + catName, ex);
			}
			finally
			{
				trans?.RollBack();
			}
		}

		/// <summary>
		/// Uses the user's own schedules as a hint. Each field of each ordinary schedule, including
		/// fields used only in filters, becomes a column when some element of the category or its
		/// type carries a parameter with that name.
		/// </summary>
		private void AddExtraColumnsByExistingSchedules (Document doc)
		{
			// Get a list of all view schedules
			FilteredElementCollector collector = new FilteredElementCollector(doc);
			collector.OfClass(typeof(ViewSchedule));
			IList<Element> viewSchedules = collector.ToElements();

			// Finish 
			if (viewSchedules == null || viewSchedules.Count == 0)
			{
				return;
			}

			Logger.WriteLine("Adding extra columns by schedules...");
			foreach (Element e in viewSchedules)
			{
				ViewSchedule vs = e as ViewSchedule;
				// Skip "InternalKengtoSchedule"
				if (vs.Definition == null || vs.IsInternalKeynoteSchedule || vs.Definition.IsKeySchedule || vs.Definition.IsMaterialTakeoff)
				{
					continue;
				}
				// The schedule's category id value is cast to BuiltInCategory to look the category
				// up.
				Category cat = doc.Settings.Categories[(BuiltInCategory)vs.Definition.CategoryId.Value];
				if (cat != null)
				{
					string keyInst = RDBResource.GetTableKey(cat, true);
					string keyType = RDBResource.GetTableKey(cat, false);
					if (!ContainsKey(keyInst) && !ContainsKey(keyType))
					{
						Logger.WriteLine("No table set up for category: " + cat.Name);
						continue; // Requested field is not tracked in the Export Tables
					}
					vs.Document.Application.WriteJournalComment("Considering schedule: " + vs.ViewName(doc), false);

					TableInfo tiInst = null;
					TableInfo tiType = null;
					// As with schedulable fields, tiInst is the table under the false key and
					// tiType the one under the true key.
					if (ContainsKey(keyType))
					{
						tiInst = this[keyType];
					}
					if (ContainsKey(keyInst))
					{
						tiType = this[keyInst];
					}
					if (tiInst == null || !tiInst.ProcessElements)
					{
						if (tiType == null || !tiType.ProcessElements)
						{
							Logger.WriteLine(" => Tables corresponding to this schedule are not being processed.");
							continue;
						}
					}
					// Filter fields are appended after the visible field order, so hidden fields
					// used only for filtering are checked as well.
					IList<ScheduleFieldId> fieldIds = vs.Definition.GetFieldOrder();
					foreach (ScheduleFilter filter in vs.Definition.GetFilters())
					{
						if (!fieldIds.Contains(filter.FieldId))
						{
							fieldIds.Add(filter.FieldId);
						}
					}
					IList<Element> collectedElementsForCat = null;
					ScheduleFieldType collectedFieldType = ScheduleFieldType.Instance;
					foreach (ScheduleFieldId fid in fieldIds)
					{
						ScheduleField field = vs.Definition.GetField(fid);
						if (field.IsCalculatedField)
						{
							// Can not use calculated fields since they are not in the db, and the name itself could 
							// conflict with a named parameter.
							continue;
						}
						TableInfo ti = null;
						switch (field.FieldType)
						{
						case ScheduleFieldType.Instance:
							ti = tiInst;
							break;
						case ScheduleFieldType.ElementType:
							ti = tiType;
							break;
						default:
							continue;
						}
						// A field with no matching table for its kind, or with a special negative
						// parameter id, gives no column.
						if (ti == null || field.ParameterId.IsNegative()) //(Actually Revit ParamIds) ParamIds less than 0 are special (like Revit Element IDs, etc)
						{
							continue;
						}
						string parameterName = field.GetName();
						if (string.IsNullOrEmpty(parameterName))
						{
							continue;
						}
						string columnName = getColumnNameFromParameter(parameterName);
						bool fieldIsAlreadySupported = false;
						// This check is case-sensitive on the cleaned name; addColumnToTable later
						// also rejects names that differ only in case.
						foreach (ColumnInfo c in ti)
						{
							if (c.Name.Equals(columnName))
							{
								// Field is already supported as a parameter
								fieldIsAlreadySupported = true;
								break;
							}
						}
						if (fieldIsAlreadySupported)
						{
							continue;
						}
						// Find at LEAST one element that contains the named parameter (we don't want to include something that doesn't actually have a value for this parameter)
						if (collectedElementsForCat == null || collectedFieldType != field.FieldType)
						{
							collectedFieldType = field.FieldType;
							FilteredElementCollector dbElements = new FilteredElementCollector(doc);
							dbElements.OfCategoryId(vs.Definition.CategoryId);
							if (field.FieldType == ScheduleFieldType.Instance)
							{
								dbElements.WhereElementIsNotElementType();
							}
							if (field.FieldType == ScheduleFieldType.ElementType)
							{
								dbElements.WhereElementIsElementType();
							}
							collectedElementsForCat = dbElements.ToElements();
						}
						bool parameterExists = false;
						bool requireTypeTable = false;
						HashSet<long> typeIdsSeen = new HashSet<long>();
						Parameter param = null;
						// Same search as for schedulable fields: one element per type, falling
						// back to the type's parameter for instance fields.
						foreach (Element elem in collectedElementsForCat)
						{
							ElementId elemTypeId = elem.GetTypeId();
							if (elemTypeId.IsPositive())
							{
								if (typeIdsSeen.Contains(elemTypeId.ToLong()))
								{
									continue;
								}
								typeIdsSeen.Add(elemTypeId.ToLong());
							}
							param = elem.LookupParameter(parameterName);
							if (param != null)
							{
								parameterExists = true;
								break;
							}
							if (field.FieldType == ScheduleFieldType.Instance)
							{
								// For rooms, spaces and masses there is no type lookup; the search
								// stops at the first element without the parameter, logs a note,
								// and adds no column.
								if (elem.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_Rooms)
								|| elem.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_MEPSpaces)
								|| elem.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_Mass)
								)
								{
									Logger.WriteLine(
									"  => Note: Schedule: " + vs.Name + " has field " + parameterName
									+ " which does not appear to exist as a parameter for " + elem.Category.Name);
									break;
								}
								if (elemTypeId.ToLong() > 0)
								{
									param = doc.GetElement(elemTypeId).LookupParameter(parameterName);
									if (param != null)
									{
										parameterExists = true;
										requireTypeTable = true;
										break;
									}
								}
							}
						}
						if (parameterExists)
						{
							if (requireTypeTable)
							{
								ti = tiType;
								if (ti == null)
								{
									Logger.WriteLine("(we don't have a type table for this (" + keyType + "). Must skip field " + parameterName);
									// We don't have a "Type" form of the table, so the field is skipped
									continue;
								}
							}
							// The data type here is derived from the Parameter object itself
							// rather than from its definition's data type.
							DataType dataType = DatabaseConfig.GetDataType(param);
							addColumnToTable(ti, param.Definition.Name, dataType);
							doc.Application.WriteJournalComment("  => Added Column " + param.Definition.Name + "(" + dataType.ToString() + ") to table " + ti.Name, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Has most, but not all of the characters that are not allowed in a column name
		/// </summary>
		/// <param name="parameterName">The name of the parameter to generate column name from</param>
		/// <returns>A column name with the common SQL disallowed characters replaced</returns>
		private string getColumnNameFromParameter (string parameterName)
		{
			// For example, "Width (mm)" becomes "Width(mm)", then "Width_mm)" and then
			// "Width_mm_". "Room #" becomes "RoomNum". Characters not handled here, such as '$',
			// are left in and later rejected by IsSQLAllowed.
			string name = parameterName.Replace(" ", ""); // Remove Spaces from name
			name = name.Replace("#", "Num");
			name = name.Replace("'", "");
			name = name.Replace("+", "_"); //Replace misc values with underscore
			name = name.Replace("-", "_");
			name = name.Replace("/", "_");
			name = name.Replace("*", "_");
			name = name.Replace(".", "_");
			name = name.Replace("|", "_");
			name = name.Replace("(", "_");
			name = name.Replace(")", "_");
			name = name.Replace("%", "_");
			name = name.Replace("°", "deg");
			name = name.Replace("\"", "");
			name = name.Replace("@", "at");
			name = name.Replace(":", "_");
			// The reserved-name check compares the original parameter name in upper case, so "Id"
			// maps to "Custom_ID" but "I D" does not.
			string nn = parameterName.ToUpper();
			if (nn == "ID")
			{
				name = "Custom_ID"; //ID is a restricted column name ID could possibly occur as a parameter "lookup" parameter
			}
			else if (nn == "MODELREFID")
			{
				name = "Custom_ModelRefId"; // MODELREFID might be a possible parameter name in Legacy rftemplates
			}
			else if (nn == "UNIQUEID")
			{
				name = "Custom_TypeId"; //UNIQUEID is a restricted column name UNIQUEID could occur as a parameter "lookup" column
			}
			return name;
		}

		/// <summary>
		/// This function adds a new column to a table, Does some error checking to make sure the Column might work correctly in a database
		/// Also used for adding an Extra column for any element with Family Parameters that are not available on it's peers
		/// </summary>
		/// <param name="ti">The table to process</param>
		/// <param name="parameterName">The name of the parameter to use as the column name</param>
		/// <param name="columnType">The sql data type to use for the column</param>
		/// <returns>Whether the column was added</returns>
		private bool addColumnToTable (TableInfo ti, string parameterName, DataType columnType)
		{
			// The name is cleaned before validation; only the cleaned form must pass IsSQLAllowed.
			string columnName = getColumnNameFromParameter(parameterName);
			if (!IsSQLAllowed(columnName))
			{
				Logger.WriteLine("Table: " + ti.Name + " Column: " + columnName + " is not acceptable as a SQL Column. Skipping.");
				return false;
			}
			bool foundTarget = false;
			// Compared in upper case so that "Finish" and "FINISH" cannot become two columns in a
			// case-insensitive SQL table.
			string property_column_name = columnName.ToUpper();
			foreach (ColumnInfo c in ti)
			{
				if (c.Name.ToUpper() == property_column_name)
				{
					foundTarget = true;
					break;
				}
			}
			if (foundTarget)
			{
				return false;
			}
			// The column keeps the cleaned name for SQL and the original parameter name,
			// presumably for looking up values.
			ti.Add(new CustomColumnInfo(columnName, columnType, parameterName));
			return true;
		}


		/// <summary>
		/// Reads AlwaysAddFields as a comma-separated list of "TableName|ParameterName|DataType"
		/// entries. For example, "Rooms|Finish|TEXT" adds a TEXT column named Finish to the table
		/// whose Name is "Rooms". Bad entries are logged and skipped one by one.
		/// </summary>
		private void AddExtraColumnsByConfig (Document doc)
		{
			string fields = ConfigFile.GetValue("AlwaysAddFields", string.Empty);
			if (string.IsNullOrEmpty(fields))
			{
				return;
			}
			// A value with no '|' at all is treated as wholly malformed and nothing is added.
			if (!fields.Contains('|'))
			{
				Logger.WriteLine("NOTE: The configured value for AlwaysAddFields is not correct: " + fields);
				return;
			}
			// Entries name tables by TableInfo.Name, not by dictionary key, so this map turns
			// names back into keys.
			Dictionary<string, string> tableNameToTableKeyMap = new Dictionary<string, string>();
			foreach (KeyValuePair<string, TableInfo> kvp in this)
			{
				tableNameToTableKeyMap.Add(kvp.Value.Name, kvp.Key);
			}
			string[] fieldArr = fields.Split(',');
			foreach (string fieldString in fieldArr)
			{
				Logger.WriteLine("Processing requested AlwaysAddField: " + fieldString);
				// Exactly three parts are needed; an entry such as "Rooms|Finish" is skipped.
				string[] trip = fieldString.Split('|');
				if (trip.Length != 3)
				{
					Logger.WriteLine("ISSUE: AlwaysAddField is not formatted correctly: " + fieldString);
					continue;
				}
				else if (!tableNameToTableKeyMap.ContainsKey(trip[0]))
				{
					Logger.WriteLine("ISSUE: AlwaysAddField table does not exist: " + trip[0]);
					continue;
				}
				DataType requestedColumnType = DataType.TEXT;
				// Enum.TryParse with no ignore-case argument is case-sensitive, so "text" fails
				// where "TEXT" works; on failure the valid names are logged.
				if (!Enum.TryParse(trip[2], out requestedColumnType))
				{
					Logger.WriteLine("ISSUE: AlwaysAddField has incorrect DataType: " + trip[2]);
					foreach (string dt in Enum.GetNames(typeof(DataType)))
					{
						Logger.WriteLine(" Available: " + dt);
					}
					continue;
				}
				string tableKey = tableNameToTableKeyMap[trip[0]];
				TableInfo tableToModify = this[tableKey];
				Logger.WriteLine("Adding by configuration: " + tableToModify.Name + ": " + trip[1]);
				addColumnToTable(tableToModify, trip[1], requestedColumnType);
			}
		}
		/// <summary>
		/// Takes the first non-type element of the category and adds a column for each of its
		/// parameters that is not a built-in Revit parameter. The columns go into the table under
		/// GetTableKey(category, false). No element means no columns.
		/// </summary>
		private void AddExtraColumnsByElement (Document doc, BuiltInCategory cat)
		{
			string elemTableName = RDBResource.GetTableKey(doc.Settings.Categories[cat], false);
			if (!ContainsKey(elemTableName))
			{
				Logger.WriteLine("WEIRD! Table Key does not exist: " + elemTableName + " for " + cat.ToString());
			}
			TableInfo ti = this[elemTableName];
			Element e = getSampleElement(doc, cat);
			if (e == null)
			{
				return;
			}
			if (e.Parameters == null)
			{
				return;
			}
			Logger.WriteLine("Adding extra columns by element: " + cat.ToString());
			foreach (Parameter item in e.Parameters)
			{
				if (item.Definition == null || string.IsNullOrEmpty(item.Definition.Name))
				{
					continue;
				}
				// Built-in parameters are skipped; only parameters whose definition is not an
				// InternalDefinition, or whose BuiltInParameter is INVALID, are kept.
				if (item.Definition is InternalDefinition && ((item.Definition as InternalDefinition).BuiltInParameter != BuiltInParameter.INVALID))
				{
					continue;
				}
				if (item.Definition.Name.Length > 128)
				{
					Logger.WriteLine("Parameter: " + item.Definition.Name + " is too long to use as a SQL Column name. 128 characters max, this is " + item.Definition.Name.Length.ToString());
					continue;
				}
				DataType dataColType = DatabaseConfig.GetDataType(item.Definition.GetDataType());
				Logger.WriteLine($"Based on sample element, adding column: {item.Definition.Name} as {dataColType} to {ti.Name}.");
				addColumnToTable(ti, item.Definition.Name, dataColType);
			}
		}

		/// <summary>
		/// Runs the family parameter scan for the table under the true key when types are asked
		/// for, and the table under the false key for instances. Both run with Both. Tables that
		/// are missing or not processed are skipped, and any exception is logged instead of
		/// stopping the export set-up.
		/// </summary>
		private void AddExtraColumnsForFamilies (Document doc, BuiltInCategory cat, FamilyParamOption opt)
		{
			try
			{
				if (opt == FamilyParamOption.Type || opt == FamilyParamOption.Both)
				{
					string elemTableName = RDBResource.GetTableKey(doc.Settings.Categories[cat], true);
					if (!string.IsNullOrEmpty(elemTableName) && ContainsKey(elemTableName))
					{
						TableInfo ti = this[elemTableName];
						if (ti.ProcessElements)
						{
							AddExtraColumnsForFamiliesImpl(doc, cat, ti, true);
						}
					}
				}
				if (opt == FamilyParamOption.Instance || opt == FamilyParamOption.Both)
				{
					string elemTableName = RDBResource.GetTableKey(doc.Settings.Categories[cat], false);
					if (!string.IsNullOrEmpty(elemTableName) && ContainsKey(elemTableName))
					{
						TableInfo ti = this[elemTableName];
						if (ti.ProcessElements)
						{
							AddExtraColumnsForFamiliesImpl(doc, cat, ti, false);
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.WriteException("Problem while trying to extract parameter/field definitions for " + cat.ToString() + " based on existing elements", e);
			}
		}
		/// <summary>
		/// Picks one sample element per family and adds its non-built-in parameters as columns.
		/// This catches parameters that exist in some families of the category but not in others. A
		/// later element of the same family replaces the earlier one, so the last one collected is
		/// the sample.
		/// </summary>
		private void AddExtraColumnsForFamiliesImpl (Document doc, BuiltInCategory cat, TableInfo info, bool isSymbol)
		{
			IList<Element> elems = getSampleElements(doc, cat, isSymbol);
			if (elems == null || elems.Count == 0)
			{
				return;
			}
			Logger.WriteLine("Adding extra columns by element: " + cat.ToString() + " by inspecting " + elems.Count.ToString() + (isSymbol ? " types" : " instances"));
			Dictionary<ElementId, Element> familySamples = new Dictionary<ElementId, Element>();
			foreach (Element e in elems)
			{
				if (isSymbol)
				{
					FamilySymbol fs = e as FamilySymbol;
					// Only active family symbols count; inactive types and elements that are not
					// family symbols are ignored.
					if (fs != null && fs.IsActive && fs.Family != null)
					{
						familySamples[fs.Family.Id] = fs;
					}
				}
				else
				{
					FamilyInstance fi = e as FamilyInstance;
					if (fi != null)
					{
						// Instances are grouped by the family of their type, so each family is
						// sampled once whatever its instance count.
						FamilySymbol fs = doc.GetElement(fi.GetTypeId()) as FamilySymbol;
						if (fs != null && fs.IsActive && fs.Family != null)
						{
							familySamples[fs.Family.Id] = fi;
						}
					}
				}
			}
			Logger.WriteLine(" ==> Checking " + familySamples.Count.ToString() + " unique families...");
			foreach (KeyValuePair<ElementId, Element> kvp in familySamples)
			{
				foreach (Parameter item in kvp.Value.Parameters)
				{
					if (item.Definition == null || string.IsNullOrEmpty(item.Definition.Name))
					{
						continue;
					}
					if (item.Definition is InternalDefinition && ((item.Definition as InternalDefinition).BuiltInParameter != BuiltInParameter.INVALID))
					{
						continue;
					}
					if (item.Definition.Name.Length > 128)
					{
						Logger.WriteLine("Parameter: " + item.Definition.Name + " is too long to use as a SQL Column name. 128 characters max, this is " + item.Definition.Name.Length.ToString());
						continue;
					}
					// Type comes from the Parameter object, as in the existing-schedules path.
					DataType dataColType = DatabaseConfig.GetDataType(item);
					addColumnToTable(info, item.Definition.Name, dataColType);
				}
			}
		}


		/// <summary>
		/// Returns the first non-type element of the category, or null if there is none or the
		/// collector throws. For views it skips sheets and internal views and returns the first
		/// other view.
		/// </summary>
		private Element getSampleElement (Document doc, BuiltInCategory cat)
		{
			try
			{
				if (cat == BuiltInCategory.OST_Views)
				{
					FilteredElementCollector coll = new FilteredElementCollector(doc);
					coll.OfCategory(cat);
					coll.WhereElementIsNotElementType();
					IList<ElementId> ids = coll.ToElementIds().ToList();
					foreach (ElementId id in ids)
					{
						View v = doc.GetElement(id) as View;
						if (v is ViewSheet || (v.ViewType == ViewType.Internal))
						{
							continue;
						}
						Logger.WriteLine(string.Concat("For View Sample, using: " + v.GetType().Name + ": " + v.ViewType.ToString() + ": " + v.Name + " (" + v.Id?.ToString() + ")"));
						return v;
					}
				}
				else
				{
					FilteredElementCollector coll = new FilteredElementCollector(doc);
					coll.OfCategory(cat);
					coll.WhereElementIsNotElementType();
					return coll.FirstElement();
				}
			}
			catch (Exception exp)
			{
				Logger.WriteLine("Exception while accessing category : " + cat.ToString() + ". Exception: " + exp.ToString());
			}
			return null;
		}


		/// <summary>
		/// Returns either the category's type elements or its non-type elements. On an exception it
		/// returns an empty list, never null, and callers treat that as having nothing to inspect.
		/// </summary>
		private IList<Element> getSampleElements (Document doc, BuiltInCategory cat, bool isSymbol)
		{
			try
			{
				FilteredElementCollector coll = new FilteredElementCollector(doc);
				coll.OfCategory(cat);
				if (isSymbol)
				{
					coll.WhereElementIsElementType();
				}
				else
				{
					coll.WhereElementIsNotElementType();
				}
				return coll.ToElements();
			}
			catch (Exception exp)
			{
				Logger.WriteLine("Exception while accessing category : " + cat.ToString() + " for parameter identification. Exception: " + exp.ToString());
			}
			return new List<Element>();
		}


		/// <summary>
		/// Adds the table under its TableId; Dictionary.Add throws if that id is already
		/// registered. ProcessElements is then set from the export type using the upper-cased id.
		/// </summary>
		private TableInfo Register (TableInfo tableinfo)
		{
			Add(tableinfo.TableId, tableinfo);
			tableinfo.ProcessElements = _dbType.Process(tableinfo.TableId.ToUpper());
			return tableinfo;
		}

		/// <summary>
		/// Records the id as custom before registering. Register then sets ProcessElements again
		/// with the same value.
		/// </summary>
		protected TableInfo RegisterCustom (TableInfo tableinfo)
		{
			_customTableIds.Add(tableinfo.TableId);
			tableinfo.ProcessElements = _dbType.Process(tableinfo.TableId.ToUpper());
			return this.Register(tableinfo);
		}

		/// <summary>
		/// Leaves the set empty, with no export type and no tables or columns.
		/// </summary>
		public TableInfoSet ()
		{
		}

		#endregion
	}
}
