/*
 * Holds a configuration's entity definitions, keyed by id, and layers them over an optional parent
 * collection, so a local entry overrides or hides a parent entry with the same id. Raw definitions
 * live in localCollection, while Entity wrappers are created on demand and cached in entityList by
 * id. Enumeration and lookups fall through to the parent when nothing local matches. LoadData
 * fills the collection from a DataSet table in two passes, plain entities first and clones second.
 * SaveData writes local, non-hidden definitions back into the same table layout, and the JSON,
 * CDATA and XmlSerializer paths all reuse it. The remaining methods translate between aliases, ids
 * and database names for formulas and SQL, and decide when a data object must be aliased in a
 * query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Roles;

namespace QuaneVo.Api.Common
{
	public class EntityCollection : IXmlSerializable, IEnumerable<Entity>
	{
		/// <summary>
		/// Placed between an entity's database name and a column name when GetDbFromMnemonic builds
		/// a qualified reference.
		/// </summary>
		public const char C_EntityColumnSeparator = '.';

		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
		/// <summary>
		/// Static, so every collection instance shares it; only UpdateEntityId takes it.
		/// </summary>
		private static readonly object lockObject = new object();

		/// <summary>
		/// Fetched from the page cache on each access. Methods with a pageInfo parameter use that
		/// parameter for their own checks, because it shadows this property, but LoadData still
		/// passes this.pageInfo when it builds user messages.
		/// </summary>
		private PageInfo pageInfo { get { return PageInfoCache.GetPageInfo(true); } }
		/// <summary>
		/// Definitions owned by this collection, keyed by id, or by database name when the id is
		/// null. Hidden entries stay here so they can mask parent entries that have the same id.
		/// </summary>
		private readonly Dictionary<string, EntityData> localCollection = new Dictionary<string, EntityData>();
		/// <summary>
		/// Cache of Entity wrappers keyed by their data's id, for both local and parent
		/// definitions. Add, GetEntity and the enumerators fill it, and UpdateEntityId re-keys it
		/// when an id changes.
		/// </summary>
		private readonly Dictionary<string, Entity> entityList = new Dictionary<string, Entity>();
		/// <summary>
		/// Next index handed out by Add(EntityData). Clear restarts it after the entries reachable
		/// through the parent, so local indices follow parent ones. ShouldAlias compares these
		/// indices.
		/// </summary>
		private int entityIndex = 0;
		public EntityCollection ParentCollection { get; set; }
		public string CollectionSource;

		public EntityCollection()
		{
		}

		/// <summary>
		/// Ignores its argument and creates an empty collection with no parent.
		/// </summary>
		[Obsolete("PageInfo parameter not needed for Entity constructor")]
		public EntityCollection(PageInfo pageInfo)
		{
		}

		/// <summary>
		/// Loads immediately. When isStatic is true, every loaded visible definition is marked
		/// static.
		/// </summary>
		public EntityCollection(PageInfo pageInfo, DataTable dt, bool isStatic)
		{
			LoadData(pageInfo, dt, isStatic);
		}

		/// <summary>
		/// After loading, each name in the entity hide list goes through HideEntity, which also
		/// searches the parent, so parent entities can be masked too.
		/// </summary>
		public EntityCollection(PageInfo pageInfo, DataTable dt, HideCollection hideCollection, bool isStatic) : this(pageInfo, dt, isStatic)
		{
			CollectionSource = Path.GetFileName(pageInfo.SetupData.DerivedConfigFn);
			var hiddenList = hideCollection.GetHiddenList(LanvalinObjectType.Entity);
			if (hiddenList != null)
			{
				foreach (var name in hiddenList)
				{
					this.HideEntity(pageInfo, name);
				}
			}
		}

		/// <summary>
		/// Finds a visible definition by name, including the parent, and adds a copy marked Hide.
		/// Lookups by name treat a hidden local entry as absent and do not fall through to the
		/// parent, so the entity vanishes from this collection. Returns false and logs an error
		/// when no visible definition has that name.
		/// </summary>
		public bool HideEntity( PageInfo pageInfo, string entityName )
		{
			var ed = FindEntityDataByName(entityName, true);
			if (ed == null)
			{
				logger.Error("Trying to hide Entity '" + entityName + "' which does not exist");
				return false;
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Hide Entity " + entityName);
			}
			var hideEd = ed.Clone(null, true);
			hideEd.affinity = ObjectAffinity.Hide;
			this.Add(hideEd);
			return true;
		}

		/// <summary>
		/// Wraps the data and caches the wrapper without inserting the data again. The enumerators
		/// call it for definitions that have no wrapper yet.
		/// </summary>
		private Entity GetNewEntity(EntityData entityData, bool isLocal)
		{
			var e = new Entity(entityData, isLocal);
			Add(e, false);
			return e;
		}

		/// <summary>
		/// Returns the entity named entityName if it exists. Otherwise it looks up the source by
		/// name and then by id, both including the parent, and stores a copy locally under
		/// entityName. Returns null when neither lookup finds anything. With checkParent false, a
		/// parent entity of the same name is ignored, so a local clone is still created.
		/// </summary>
		public Entity GetEntityClone(string entityName, string cloneName, bool checkParent = true)
		{
			var ed = FindEntityDataByName(entityName, checkParent);
			if (ed == null)
			{
				var clone = this.FindEntityDataByName(cloneName, true) ?? this.FindEntityDataById(cloneName, true);
				if (clone != null)
				{
					ed = clone.Clone(entityName, false);
					this.Add(ed);
				}
			}
			return GetEntity(ed);
		}

		/// <summary>
		/// Registers a new definition that holds only the name; Add(EntityData) throws if the name
		/// or key is already used locally. The wrapper is then cached without a second data insert.
		/// </summary>
		public Entity NewEntity(string entityName)
		{
			var ed = new EntityData { name = entityName };
			Add(ed);
			var newEntity = new Entity(ed, localCollection.ContainsKey(ed.id));
			Add(newEntity, false);
			return newEntity;
		}

		/// <summary>
		/// The index restart runs after both dictionaries are emptied, so EntityCount counts only
		/// entries reachable through the parent. Example: a parent with 3 visible entities makes
		/// the next local Add assign index 3.
		/// </summary>
		public void Clear()
		{
			entityList.Clear();
			localCollection.Clear();
			entityIndex = this.EntityCount;
		}

		/// <summary>
		/// Counts visible local entries plus parent entries not masked by a local id, walking
		/// IterateEntityData on every call.
		/// </summary>
		public int EntityCount
		{
			get { return this.IterateEntityData().Count(); }
		}

		public int LocalEntityCount
		{
			get
			{
				return localCollection.Count;
			}
		}

		/// <summary>
		/// Takes the same EntityData objects from the other collection and marks each as Report in
		/// place, so the source collection sees the change too. Only those whose id is not yet
		/// local are inserted. They bypass Add(EntityData), so no uniqueness check or index
		/// assignment applies.
		/// </summary>
		public void AddReportEntities(EntityCollection reportEntities)
		{
			foreach (var reportEd in reportEntities.localCollection.Values)
			{
				reportEd.affinity = ObjectAffinity.Report;
				if (!localCollection.Keys.Contains(reportEd.id))
				{
					localCollection.Add(reportEd.id, reportEd);
				}
			}
		}

		/// <summary>
		/// Looks only at wrappers already cached, not at definitions that have not been
		/// materialized.
		/// </summary>
		public bool Contains(Entity entity)
		{
			return this.entityList.ContainsValue(entity);
		}

		/// <summary>
		/// Scans local definitions only, creating and caching wrappers as needed.
		/// </summary>
		public List<Entity> GetReportEntities()
		{
			var l = new List<Entity>();
			foreach (var ed in localCollection.Values)
			{
				if (ed.affinity == ObjectAffinity.Report)
				{
					l.Add(GetEntity(ed));
				}
			}
			return l;
		}

		/// <summary>
		/// Copies through the target's Add(EntityData), so a duplicate name or id there throws, and
		/// each copy gets the target's next index. A null affinity copies every local entry, hidden
		/// ones included.
		/// </summary>
		public void CopyEntities(EntityCollection collection, ObjectAffinity? affinity = null)
		{
			foreach (var entityData in localCollection.Values)
			{
				if (affinity == null || entityData.affinity == affinity.Value)
				{
					collection.Add(entityData);
				}
			}
		}

		/// <summary>
		/// Yields in three stages without duplicates: cached wrappers, then local definitions
		/// without a wrapper, then parent definitions masked by neither. The last two stages create
		/// and cache wrappers as they go, so one full pass materializes the whole visible set.
		/// </summary>
		public IEnumerator<Entity> GetEnumerator()
		{
			// Enumerate Entities that are already loaded
			foreach (var e in entityList.Values)
			{
				if (e.Affinity != ObjectAffinity.Hide)
				{
					yield return e;
				}
			}

			foreach (var ed in localCollection.Values)
			{
				if (ed.affinity != ObjectAffinity.Hide && !entityList.ContainsKey(ed.id))
				{
					yield return GetNewEntity(ed, true);
				}
			}

			if (ParentCollection != null)
			{
				foreach (var ed in ParentCollection.GetEntityDataEnumerator())
				{
					// A local entry under the same id, hidden or not, masks the parent entry. The
					// check reads localCollection directly so only local data counts. A parent's
					// hidden entry is not yielded either.
					if (ed.affinity != ObjectAffinity.Hide && !entityList.ContainsKey(ed.id) && !localCollection.ContainsKey(ed.id))
					{
						yield return GetNewEntity(ed, false);
					}
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		/// <summary>
		/// Yields every local definition, hidden ones included, then the parent's own local
		/// definitions whose id is not local here. It reads the parent's dictionary directly, so it
		/// reaches only one level up.
		/// </summary>
		internal IEnumerable<EntityData> GetEntityDataEnumerator()
		{
			foreach (var ed in localCollection.Values)
			{
				yield return ed;
			}

			if (ParentCollection != null)
			{
				foreach (var ed in ParentCollection.localCollection.Values)
				{
					if (!localCollection.ContainsKey(ed.id))
					{
						yield return ed;
					}
				}
			}
		}

		/// <summary>
		/// Runs the first two stages of GetEnumerator and leaves the parent out.
		/// </summary>
		public IEnumerable<Entity> IterateLocal()
		{
			// Enumerate Entities that are already loaded
			foreach (var e in entityList.Values)
			{
				if (e.Affinity != ObjectAffinity.Hide)
				{
					yield return e;
				}
			}

			foreach (var ed in localCollection.Values)
			{
				if (ed.affinity != ObjectAffinity.Hide && !entityList.ContainsKey(ed.id))
				{
					yield return GetNewEntity(ed, true);
				}
			}
		}

		/// <summary>
		/// Unlike GetEntityDataEnumerator, this skips hidden entries and recurses through every
		/// ancestor. A hidden local entry still masks the parent entry with its id, because the
		/// mask check reads the raw dictionary.
		/// </summary>
		internal IEnumerable<EntityData> IterateEntityData(bool includeParent = true)
		{
			foreach (var ed in localCollection.Values)
			{
				if (ed.affinity != ObjectAffinity.Hide)
				{
					yield return ed;
				}
			}

			if (includeParent && ParentCollection != null)
			{
				foreach (var ed in ParentCollection.IterateEntityData(true))
				{
					if (!localCollection.ContainsKey(ed.id))
					{
						yield return ed;
					}
				}
			}
		}

		/// <summary>
		/// Reads the table in two passes, plain entities first and then clones, so a clone can find
		/// a source that appears later in the table. In non-admin setups any bad row throws and
		/// stops loading. In admin setups the message goes to AdminMsgs and the row is skipped.
		/// </summary>
		private void LoadData(PageInfo pageInfo, DataTable dt, bool isStatic)
		{
			// The parent is attached before Clear so that Clear's index restart counts the
			// parent's entries.
			if (pageInfo.SetupData.ParentConfig != null)
			{
				this.ParentCollection = pageInfo.SetupData.ParentConfig?.Entities;
				logger.Info($"Using parent configuration '{pageInfo.SetupData.ConfigOptions.Parent}' which contains {this.ParentCollection.EntityCount} entities.");
			}
			this.Clear();
			if (dt != null)
			{
				Utilities.VerifyColumnName(dt, "category");
				Utilities.VerifyColumnName(dt, "sql_stmt");
				Utilities.VerifyColumnName(dt, "id");
				Utilities.VerifyColumnName(dt, "schema_access_type");
				Utilities.VerifyColumnName(dt, "schema");
				Utilities.VerifyColumnName(dt, "suppress_sort_filter");
				Utilities.VerifyColumnName(dt, "object_description");
				Utilities.VerifyColumnName(dt, "cloned_from");
				Utilities.VerifyColumnName(dt, "affinity");

				// The filter dropdown table is optional, and its columns are checked only when it
				// exists.
				var fdTable = dt.DataSet.Tables["filter_dropdown"];
				if (fdTable != null)
				{
					Utilities.VerifyColumnName(fdTable, "db_name");
					Utilities.VerifyColumnName(fdTable, "sql_stmt");
					Utilities.VerifyColumnName(fdTable, "datasource_id");
					Utilities.VerifyColumnName(fdTable, "object_type");
					Utilities.VerifyColumnName(fdTable, "schema_access_type");
					Utilities.VerifyColumnName(fdTable, "schema");
				}

				// handle clones after all non-clones are loaded
				var cloneRows = new List<DataRow>();

				foreach (DataRow r in dt.Rows)
				{
					try
					{
						// Any non-empty cloned_from defers the row to the clone pass.
						if (!string.IsNullOrEmpty(r["cloned_from"].ToString()))
						{ // clone
							cloneRows.Add(r);
							continue;
						}
						var name = r["entity_name"].ToString();
						if (!this.IsEntityNameUnique(name))
						{
							var msg = $"Adding Entity with name '{name}' failed because another entity with that name already exists in the collection. Please make sure Entity names (aka Alias) are unique";
							if (!pageInfo.SetupData.IsAdmin)
							{
								logger.Error(msg);
								throw WrUserMessage.GetMessage("AdminObjectUniqueId", WrUserMessageType.Id, this.pageInfo, name);
							}
							else
							{
								pageInfo.AdminMsgs.Add(msg);
								continue;
							}
						}
						// An empty id falls back to db_name. This matches SaveData, which writes a
						// null id whenever the id equals the db name.
						var id = r["id"].ToString();
						if (string.IsNullOrEmpty(id))
						{
							id = r["db_name"].ToString();
						}
						if (!this.IsEntityIdUnique(id))
						{
							var msg = $"Adding Entity with id '{id}' failed because another entity with that id already exists in the collection. Please make sure Entity ids are unique";
							if (!pageInfo.SetupData.IsAdmin)
							{
								logger.Error(msg);
								throw WrUserMessage.GetMessage("AdminObjectUniqueId", WrUserMessageType.Id, this.pageInfo, id);
							}
							else
							{
								pageInfo.AdminMsgs.Add(msg);
								continue;
							}
						}
						var e = NewEntity(name);
						e.Id = id;
						// The text must match an ObjectAffinity member name with the same casing,
						// or Enum.Parse throws and the row fails.
						if (!string.IsNullOrEmpty( r["affinity"].ToString()))
						{
							e.Affinity = (ObjectAffinity)Enum.Parse(typeof(ObjectAffinity), r["affinity"].ToString());
						}

						// A hide row keeps only its name, id and affinity; none of the detail
						// columns or child rows are read for it.
						if (e.Affinity != ObjectAffinity.Hide)
						{
							e.DbName = r["db_name"].ToString();
							e.SqlStmt = r["sql_stmt"].ToString();
							e.Category = pageInfo.SetupData.Categories.ParseCategoryString(r["category"].ToString(), true);
							e.ObjectDescription = r["object_description"].ToString();
							// Convert.ToInt32 throws on DBNull, so a visible entity needs a
							// datasource_id value.
							e.DataSourceId = Convert.ToInt32(r["datasource_id"]);
							e.ObjectType = r["object_type"].ToString();
							// A blank value means Default; any other value is parsed ignoring
							// case.
							e.SchemaAccessType = string.IsNullOrWhiteSpace(r["schema_access_type"].ToString()) ? wrSchemaAccessType.Default : (wrSchemaAccessType)Enum.Parse(typeof(wrSchemaAccessType), r["schema_access_type"].ToString(), true);
							e.Schema = r["schema"].ToString();
							// Only procedure and assembly objects read the suppression flag; every
							// other type gets false. A non-null value must be text that bool.Parse
							// accepts.
							if (e.ObjectType == "procedure" || e.ObjectType == "assembly")
							{
								e.SuppressSortAndFilter = r["suppress_sort_filter"] != DBNull.Value && bool.Parse(r["suppress_sort_filter"].ToString());
							}
							else
							{
								e.SuppressSortAndFilter = false;
							}
							// When the entity table has a key_name column, it supplies a single
							// key directly. Otherwise the keys come from child rows of the
							// entity_key relation.
							if (dt.Columns.Contains("key_name"))
							{
								e.KeyColumns.Add(e.Name, r["key_name"].ToString());
							}
							else
							{
								// keys - join with key table
								foreach (var keyRow in r.GetChildRows("entity_key"))
								{
									e.KeyColumns.Add(e.Name, keyRow["col_name"].ToString());
								}
							}
							// columns
							foreach (var ecRow in r.GetChildRows("entity_column_metadata"))
							{
								var colname = ecRow["col_name"].ToString();

								// An empty visible value becomes Default, "false" in any casing
								// becomes False, and any other text becomes True. Sortable below
								// follows the same rule.
								ConditionalBoolean isVisible = ConditionalBoolean.True;
								string visibleString = GetOptionalValue(ecRow, "visible", "").ToString();
								if (string.IsNullOrEmpty(visibleString))
								{
									isVisible = ConditionalBoolean.Default;
								}
								else if (visibleString.ToLower() == "false")
								{
									isVisible = ConditionalBoolean.False;
								}

								FilterableType isFilterable;
								isFilterable = EntityColumnMetadata.ParseFilterableType(GetOptionalValue(ecRow, "filterable", "").ToString());

								ConditionalBoolean isSortable = ConditionalBoolean.True;
								string sortableString = GetOptionalValue(ecRow, "sortable", "").ToString();
								if (string.IsNullOrEmpty(sortableString))
								{
									isSortable = ConditionalBoolean.Default;
								}
								else if (sortableString.ToLower() == "false")
								{
									isSortable = ConditionalBoolean.False;
								}
								// col_source is optional. A blank value or Data uses the overload
								// without source and value; any other source also passes the
								// source and col_value.
								string colSourceString = (string)GetOptionalValue(ecRow, "col_source", "");
								EntityColumnSource? colSource = null;
								if (!(string.IsNullOrWhiteSpace(colSourceString)))
								{
									colSource = (EntityColumnSource)Enum.Parse(typeof(EntityColumnSource), colSourceString, true);
								}
								if (colSource == null || colSource == EntityColumnSource.Data)
								{
									e.ColumnMetadatas.Add(colname, (string)GetOptionalValue(ecRow, "col_type", ""), (string)GetOptionalValue(ecRow, "col_alias", ""), (string)GetOptionalValue(ecRow, "col_description", ""), (string)GetOptionalValue(ecRow, "filter_col_name", ""), (string)GetOptionalValue(ecRow, "col_sortandgroupbyvalue", ""), (string)GetOptionalValue(ecRow, "col_dateformat", ""), isVisible, isFilterable, isSortable);
								}
								else
								{
									e.ColumnMetadatas.Add(colname, (string)GetOptionalValue(ecRow, "col_type", ""), (string)GetOptionalValue(ecRow, "col_alias", ""), (string)GetOptionalValue(ecRow, "col_description", ""), (string)GetOptionalValue(ecRow, "filter_col_name", ""), (string)GetOptionalValue(ecRow, "col_sortandgroupbyvalue", ""), (string)GetOptionalValue(ecRow, "col_dateformat", ""), isVisible, isFilterable, isSortable, (EntityColumnSource)colSource, (string)GetOptionalValue(ecRow, "col_value", ""));
								}
							}
							// parameters
							foreach (var epRow in r.GetChildRows("entity_param"))
							{
								e.Parameters.Add(epRow["id"].ToString());
							}
							// tenants
							foreach (var etRow in r.GetChildRows("entity_tenant"))
							{
								e.Tenants.Add(e.Name, etRow["col_name"].ToString(), etRow["parameter_id"].ToString());
							}
							// tranform
							var transRows = r.GetChildRows("entity_transform");
							// Only the first transform child row is used, and its non-transform
							// columns come from that row's own child rows.
							if (transRows.Length > 0)
							{
								var transRow = transRows[0];
								e.CreateTransform(transRow["col_name"].ToString(), transRow["val_name"].ToString());
								if (transRow.Table.Columns.Contains("datatype_name"))
								{
									e.Transform.DataTypeName = transRow["datatype_name"].ToString();
								}
								// Non Transform Columns
								foreach (var ntcRow in transRow.GetChildRows("transform_non_transform_col"))
								{
									e.Transform.NonTransformColumns.Add(e.Name, ntcRow["col_name"].ToString(), Convert.ToInt32(ntcRow["data_type"]));
								}
							}

							// Only the first filter dropdown row is used; a null datasource_id
							// becomes -1.
							var fdropRows = r.GetChildRows("entity_filter_dropdown");
							if (fdropRows.Length > 0)
							{
								var fdropRow = fdropRows[0];
								e.FilterDbName = fdropRow["db_name"].ToString();
								e.FilterSqlStmt = fdropRow["sql_stmt"].ToString();
								e.FilterDataSourceId = fdropRow["datasource_id"] != DBNull.Value ? Convert.ToInt32(fdropRow["datasource_id"]) : -1;
								e.FilterObjectType = fdropRow["object_type"].ToString();
								e.FilterSchema = fdropRow["schema"].ToString();
							}

							if (isStatic)
							{
								e.entityData.MarkAsStatic();
							}
						}
						// see if we are hiding a parent
						if (ParentCollection != null)
						{
							// When the parent holds the same id, a hide row only logs. An override
							// re-creates locally each parent clone whose source is this id, so
							// those clones copy the local definition rather than the parent's.
							// Passing checkParent false forces the local copy even though the
							// parent already has that name. A hide row with no parent match logs
							// an error but stays in the collection.
							if (ParentCollection.FindEntityDataById(e.Id, true) != null)
							{
								if (e.Affinity == ObjectAffinity.Hide)
								{
									if (logger.IsDebugEnabled)
									{
										logger.Debug("Local Entity " + e.Name + " hides parent entity.");
									}
								}
								else
								{
									if (logger.IsDebugEnabled)
									{
										logger.Debug("Local Entity " + e.Name + " overrides parent entity.");
									}
									foreach (var pe in ParentCollection)
									{
										if (pe.IsClonedEntity && pe.ClonedFrom == e.Id)
										{
											this.GetEntityClone(pe.Name, pe.ClonedFrom, false);
										}
									}
								}
							}
							else if (e.Affinity == ObjectAffinity.Hide)
							{
								logger.Error("Trying to hide Entity " + e.Name + "(" + e.Id + ") which does not exist");
							}
						}
					}
					catch (Exception ex)
					{
						logger.Error("Loading Entity", ex);
						if (!pageInfo.SetupData.IsAdmin)
						{
							throw;
						}
						else
						{
							pageInfo.AdminMsgs.Add(ex.Message);
						}
					}
				}
				// handle clones after all non-clone entities loaded
				foreach (var r in cloneRows)
				{
					try
					{
						// In the clone pass an empty id falls back to the entity name, not the db
						// name. A clone whose source cannot be found is logged and skipped, even
						// in non-admin setups.
						var name = r["entity_name"].ToString();
						var cloneName = r["cloned_from"].ToString();
						var id = r["id"].ToString();
						if (string.IsNullOrEmpty(id))
						{
							id = name;
						}
						var e = this.GetEntityClone(name, cloneName, true);
						if (e == null)
						{
							logger.Error("Unable to locate source of Entity clone " + name + "; object ignored");
							continue;
						}
						e.Id = id;
						var category = pageInfo.SetupData.Categories.ParseCategoryString(r["category"].ToString(), true);
						var description = r["object_description"].ToString();
						// Inheritance is switched off only by the text "false" in any casing; an
						// absent or other value keeps the category inherited. The description
						// below follows the same rule.
						var inheritCategoryValue = GetOptionalValue(r, "inherit_category", "").ToString();
						if (!string.IsNullOrEmpty(inheritCategoryValue) && inheritCategoryValue.ToLower() == "false")
						{
							e.HasInheritedCategory = false;
							// SaveCategory holds the clone's own category only when it is not
							// inherited, and SaveData writes it back under the same condition.
							e.SaveCategory = category;
						}
						else
						{
							e.HasInheritedCategory = true;
						}
						var inheritDescriptionValue = GetOptionalValue(r, "inherit_description", "").ToString();
						if (!string.IsNullOrEmpty(inheritDescriptionValue) && inheritDescriptionValue.ToLower() == "false")
						{
							e.HasInheritedDescription = false;
							e.ObjectDescription = description;
						}
						else
						{
							e.HasInheritedDescription = true;
						}
					}
					catch (Exception e)
					{
						logger.Error("Loading Parent Entity", e);
						if (!pageInfo.SetupData.IsAdmin)
						{
							throw;
						}
						else
						{
							pageInfo.AdminMsgs.Add(e.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes only local objects, and never hidden ones: a hide entry comes from the hide
		/// table, which SetupData saves through HideCollection, and is applied again on load.
		/// The tables are assumed to exist in ds. Null values in columns are left for the DataSet
		/// schema to handle.
		/// </summary>
		public void SaveData(DataSet ds)
		{
			// Expects the tables of the setup schema, whose relations link the child rows written
			// here to their entity rows.
			var entityDt = ds.Tables["entity"];
			var keyDt = ds.Tables["key"];
			var paramDt = ds.Tables["param"];
			var tenantDt = ds.Tables["tenant"];
			var colMetDt = ds.Tables["column_metadata"];
			var transformDt = ds.Tables["transform"];
			var nonTransformColDt = ds.Tables["non_transform_col"];

			var filterDropdownDt = ds.Tables["filter_dropdown"];

			// Admin setups write in a stable order, by data source id, then db name, then id.
			// Other setups keep the dictionary's order.
			var sortedList = this.localCollection.Values.ToList();
			if (pageInfo.SetupData.IsAdmin)
			{
				sortedList.Sort((EntityData x, EntityData y) =>
				{
					int result = x.dataSourceId.CompareTo(y.dataSourceId);
					if (result == 0)
					{
						result = x.dbName.CompareTo(y.dbName);
					}
					if (result == 0)
					{
						result = x.id.CompareTo(y.id);
					}
					return result;
				});
			}
			foreach (var ed in sortedList)
			{
				if (ed.affinity != ObjectAffinity.Hide)
				{
					// The wrapper is used only to read SaveCategory.
					var e = new Entity(ed, true);
					var entityRow = entityDt.NewRow();
					// A null id means the id equals db_name, and LoadData restores it from
					// db_name.
					entityRow["id"] = ed.id == ed.dbName ? null : ed.id;
					entityRow["entity_name"] = ed.name;
					// Clone rows store only the link to their source and the values that override
					// inheritance; everything else comes from the source on load.
					if (ed.cloneFrom != null)
					{ // clone row
						entityRow["cloned_from"] = ed.cloneFrom;
						entityRow["inherit_category"] = ed.hasInheritedCategory;
						if (!ed.hasInheritedCategory)
						{
							entityRow["category"] = string.IsNullOrEmpty(e.SaveCategory) ? null : e.SaveCategory;
						}
						entityRow["inherit_description"] = ed.hasInheritedDescription;
						if (!ed.hasInheritedDescription)
						{
							entityRow["object_description"] = string.IsNullOrEmpty(ed.objectDescription) ? null : ed.objectDescription;
						}
						entityDt.Rows.Add(entityRow);
					}
					else
					{
						entityRow["db_name"] = ed.dbName;
						entityRow["sql_stmt"] = (string.IsNullOrEmpty(ed.sqlStmt) ? null : ed.sqlStmt);
						entityRow["category"] = string.IsNullOrEmpty(e.SaveCategory) ? null : e.SaveCategory;
						entityRow["object_description"] = (string.IsNullOrEmpty(ed.objectDescription) ? null : ed.objectDescription);
						entityRow["datasource_id"] = ed.dataSourceId;
						entityRow["object_type"] = ed.objectType;
						// The Default access type is left out, and LoadData reads a blank value as
						// Default.
						if (ed.schemaAccessType != wrSchemaAccessType.Default)
						{
							entityRow["schema_access_type"] = ed.schemaAccessType;
						}
						entityRow["schema"] = (string.IsNullOrEmpty(ed.schema) ? null : ed.schema);
						if (ed.objectType == "procedure" || ed.objectType == "assembly")
						{
							entityRow["suppress_sort_filter"] = ed.suppress_sort_filter;
						}
						entityRow["affinity"] = ed.affinity.ToString();

						entityDt.Rows.Add(entityRow);

						// SetParentRow ties each child row to its entity row through the DataSet
						// relations, which GetChildRows follows on load.
						foreach (var kc in ed.keyColumnCollection)
						{
							var r = keyDt.NewRow();
							r["col_name"] = kc.KeyName;
							r.SetParentRow(entityRow);
							keyDt.Rows.Add(r);
						}
						foreach (var ecm in ed.columnMetadataCollection.Items)
						{
							var r = colMetDt.NewRow();
							r["col_name"] = ecm.ColumnName;
							if (!string.IsNullOrEmpty(ecm.ColumnType))
							{
								r["col_type"] = ecm.ColumnType;
							}
							// Only False is written for visible and sortable. An absent value
							// reads back as Default.
							if (ecm.IsVisible == ConditionalBoolean.False)
							{
								r["visible"] = false;
							}
							// filterable is always written as the enum member name.
							r["filterable"] = Enum.GetName(typeof(FilterableType), ecm.IsFilterable);
							if (ecm.IsSortable == ConditionalBoolean.False)
							{
								r["sortable"] = false;
							}
							if (!string.IsNullOrEmpty(ecm.MnemonicName))
							{
								r["col_alias"] = ecm.MnemonicName;
							}
							if (!string.IsNullOrEmpty(ecm.ColumnDescription))
							{
								r["col_description"] = ecm.ColumnDescription;
							}
							if (!string.IsNullOrEmpty(ecm.DateFormat))
							{
								r["col_dateformat"] = ecm.DateFormat;
							}
							if (!string.IsNullOrEmpty(ecm.FilterColumnName))
							{
								r["filter_col_name"] = ecm.FilterColumnName;
							}
							if (!string.IsNullOrEmpty(ecm.SortAndGroupByFormula))
							{
								// Formulas are stored with db names instead of aliases;
								// ConvertFormulaDbToAliasNames converts them back.
								r["col_sortandgroupbyvalue"] = CellFormula.ConvertAliasToDbNamesNoReportUsingMetadata(pageInfo, ecm.SortAndGroupByFormula);
							}
							// Columns whose source is not Data store the source name and the
							// converted value. Data columns store neither, and LoadData reads that
							// as Data.
							if (ecm.ColumnSource != EntityColumnSource.Data)
							{
								r["col_source"] = ecm.ColumnSource.ToString();
								r["col_value"] = CellFormula.ConvertAliasToDbNamesNoReportUsingMetadata(pageInfo, ecm.ColumnValue);
							}
							r.SetParentRow(entityRow);
							colMetDt.Rows.Add(r);
						}

						foreach (var ecm in ed.parameterCollection)
						{
							var r = paramDt.NewRow();
							r["id"] = ecm.Id;
							r.SetParentRow(entityRow);
							paramDt.Rows.Add(r);
						}

						foreach (var ecm in ed.tenantCollection)
						{
							var r = tenantDt.NewRow();
							r["col_name"] = ecm.ColumnName;
							r["parameter_id"] = ecm.ParameterId;
							r.SetParentRow(entityRow);
							tenantDt.Rows.Add(r);
						}

						if (ed.transform != null)
						{
							var r = transformDt.NewRow();
							r["col_name"] = ed.transform.ColumnName;
							r["val_name"] = ed.transform.ValueName;
							r["datatype_name"] = ed.transform.DataTypeName;
							r.SetParentRow(entityRow);
							transformDt.Rows.Add(r);
							// Non Transform Columns
							foreach (var ntc in ed.transform.NonTransformColumns.Items)
							{
								var r2 = nonTransformColDt.NewRow();
								r2["col_name"] = ntc.ColumnName;
								r2["data_type"] = ntc.DataType;
								// Non-transform column rows hang off the transform row, not off
								// the entity row.
								r2.SetParentRow(r);
								nonTransformColDt.Rows.Add(r2);
							}
						}

						// A filter dropdown row is written only when a filter db name is set.
						if (!string.IsNullOrWhiteSpace(ed.filterDbName))
						{
							var r = filterDropdownDt.NewRow();
							r["db_name"] = ed.filterDbName;
							r["sql_stmt"] = string.IsNullOrWhiteSpace(ed.filterSqlStmt) ? null : ed.filterSqlStmt;
							r["datasource_id"] = ed.filterDataSourceId;
							r["object_type"] = ed.filterObjectType;
							r["schema"] = string.IsNullOrWhiteSpace(ed.filterSchema) ? null : ed.filterSchema;
							r.SetParentRow(entityRow);
							filterDropdownDt.Rows.Add(r);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns defaultValue when the column is not in the table or holds DBNull, so tables
		/// without the optional columns still load.
		/// </summary>
		private object GetOptionalValue(DataRow dr, string colName, object defaultValue)
		{
			if (dr.Table.Columns.Contains(colName) && dr[colName] != DBNull.Value)
			{
				return dr[colName];
			}
			else
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Adds the data unless a local entry already uses the entity's id, then caches the wrapper
		/// under its data id. Dictionary.Add throws if a wrapper with that id is already cached.
		/// The subscription routes the entity's collectionManagement notifications to
		/// CollectionManagementHandler.
		/// </summary>
		public Entity Add(Entity entity, bool addEntityData = true)
		{
			if (addEntityData && !localCollection.ContainsKey(entity.Id))
			{
				Add( entity.entityData);
			}
			entityList.Add(entity.entityData.id, entity);
			entity.collectionManagement += CollectionManagementHandler;
			return entity;
		}

		internal delegate void CollectionManagement(CollectionManagementAction action, Entity entity);

		/// <summary>
		/// Requests an entity sends to its collection through the collectionManagement delegate,
		/// each handled by one method below.
		/// </summary>
		internal enum CollectionManagementAction
		{
			RegisterEntityData,
			UpdateEntityId,
			ValidateEntityId,
			ValidateEntityName
		}

		/// <summary>
		/// Unknown actions fall through the switch and do nothing.
		/// </summary>
		internal void CollectionManagementHandler(CollectionManagementAction action, Entity entity)
		{
			switch (action)
			{
				case CollectionManagementAction.RegisterEntityData:
					this.RegisterEntityData(entity.entityData); break;
				case CollectionManagementAction.UpdateEntityId:
					this.UpdateEntityId(entity) ; break;
				case CollectionManagementAction.ValidateEntityId:
					this.ValidateEntityId(entity); break;
				case CollectionManagementAction.ValidateEntityName:
					this.ValidateEntityName(entity); break;
			}
		}

		/// <summary>
		/// Looks up the id here and in the parent. Throws when a visible definition other than the
		/// entity's own data object already holds that id, comparing by reference. Admin setups get
		/// a plain exception message; others get a user message keyed AdminObjectUniqueId.
		/// </summary>
		internal void ValidateEntityId(Entity entity)
		{
			var existingEntityData = FindEntityDataById(entity.Id);
			if (existingEntityData.affinity != ObjectAffinity.Hide && (object)existingEntityData != (object)entity.entityData)
			{
				if (pageInfo.SetupData.IsAdmin)
				{
					throw new Exception("Entity Id not unique. Name:" + entity.Name + " Id:" + entity.Id + ". Object Dropped");
				}
				throw WrUserMessage.GetMessage("AdminObjectUniqueId", WrUserMessageType.Id, pageInfo, entity.Id);
			}
		}

		/// <summary>
		/// Checks local definitions only, skipping hidden ones and the entity's own data.
		/// </summary>
		internal void ValidateEntityName(Entity entity)
		{
			foreach (var ed in localCollection.Values)
			{
				if (ed.name == entity.Name && ed.affinity != ObjectAffinity.Hide && (object)ed != (object)entity.entityData)
				{
					if (pageInfo.SetupData.IsAdmin)
					{
						throw new Exception("Entity Name not unique. Name:" + entity.Name + " Id:" + entity.Id + ". Object Dropped");
					}
					throw WrUserMessage.GetMessage("AdminObjectUniqueId", WrUserMessageType.Id, pageInfo, entity.Name);
				}
			}
		}

		/// <summary>
		/// Both uniqueness checks look only at local definitions, so a name or id that exists only
		/// in the parent counts as unique. This is what lets LoadData load local overrides.
		/// </summary>
		internal bool IsEntityIdUnique(string entityId)
		{
			return (this.FindEntityDataById(entityId, false) == null);
		}

		internal bool IsEntityNameUnique(string entityName)
		{
			return (this.FindEntityDataByName(entityName, false) == null);
		}

		/// <summary>
		/// Goes through Add(EntityData), so the same uniqueness checks and index assignment apply.
		/// </summary>
		internal void RegisterEntityData(EntityData entityData)
		{
			this.Add(entityData);
		}

		/// <summary>
		/// Called when Entity.Id changes, unless initially set. Entity class calls this handler.
		/// </summary>
		/// <param name="entity"></param>
		internal void UpdateEntityId(Entity entity)
		{
			// Removes the old key before adding the new one. If the new id already has a cached
			// wrapper, the error is logged and DuplicateKeyException is thrown, leaving the entity
			// cached under neither key. The loop breaks right after the change, because continuing
			// to enumerate a modified dictionary throws. localCollection is re-keyed only for
			// updatable entities.
			lock (lockObject)
			{
				foreach (var kv in entityList)
				{
					if (kv.Value == entity)
					{
						// remove old entry
						entityList.Remove(kv.Key);
						try
						{
							entityList.Add(entity.Id, entity);
						}
						catch (System.Exception e)
						{
							logger.Error("Trying to add Entity [" + entity.DbName + "] with duplicate Id [" + entity.Id + "]" ,e);
							throw new DuplicateKeyException(e);
						}
						if (entity.IsUpdatable)
						{
							localCollection.Remove(kv.Key);
							localCollection.Add(entity.Id, entity.entityData);
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// The name is checked only locally. The key is the id, or the db name when the id is null:
		/// with id null and dbName "ORDERS", the entry is checked and stored under "ORDERS".
		/// Indices keep increasing and are not reused after removals until Clear.
		/// </summary>
		internal EntityData Add(EntityData entityData)
		{
			if (FindEntityDataByName(entityData.name, false) != null)
			{
				throw new Exception("Adding Entity with name '" + entityData.name + "' failed because another entity with that name already exists in the collection. Please make sure Entity names (aka Alias) are unique");
			}

			if (FindEntityDataById(entityData.id ?? entityData.dbName, false) != null)
			{
				throw new Exception("Adding Entity with id '" + (entityData.id ?? entityData.dbName) + "' failed because another entity with that id already exists in the collection. Please make sure Entity ids are unique");
			}

			entityData.index = entityIndex++;
			localCollection.Add(entityData.id ?? entityData.dbName, entityData);
			return entityData;
		}

		/// <summary>
		/// Add an Entity to the collection. Any existing entity in the collection with the same name will be removed.
		/// </summary>
		/// <param name="entity"></param>
		public void AddSafely(Entity entity)
		{
			// Removes every local definition with this name, then Add(Entity) adds the data and
			// caches the wrapper.
			this.RemoveAllByName(entity.Name);
			this.Add(entity);
		}

		/// <summary>
		/// Loops because several local entries may share a name. It stops when no match remains or
		/// when the first local match is hidden, since FindEntityDataByName returns null in both
		/// cases.
		/// </summary>
		public void RemoveAllByName(string entityName)
		{
			EntityData foundEd;
			while ((foundEd = FindEntityDataByName(entityName, false)) != null)
			{
				RemoveEntityData(foundEd);
			}
		}

		/// <summary>
		/// Removes the entry from both dictionaries by id. Parent entries are untouched.
		/// </summary>
		internal void RemoveEntityData(EntityData entityData)
		{
			this.entityList.Remove(entityData.id);
			this.localCollection.Remove(entityData.id);
		}

		/// <summary>
		/// Remove the entity if it exists in the local collection. This only works for actual entities not for clones.
		/// </summary>
		/// <param name="entity"></param>
		public void Remove(Entity entity)
		{
			// Removes only what this collection holds under the entity's data id.
			this.RemoveEntityData(entity.entityData);
		}

		#region Id Helpers

		/// <summary>
		/// Splits at the first '.', strips double quotes from the column part, and resolves the
		/// entity by id and then by db name, both including the parent. Example: ORD."Amount", with
		/// entity id ORD named Orders, gives Orders.Amount. An unknown entity returns the input
		/// unchanged.
		/// </summary>
		public string GetMnemonicFromId(string id)
		{
			string entityName, remainder;
			GetFieldNameParts(id, out entityName, out remainder, true);
			var entityData = this.FindEntityDataById(entityName, true);
			if (entityData == null)
			{
				entityData = this.FindEntityDataByDbName(entityName, true);
				if (entityData == null)
				{
					return id;
				}
			}
			if (remainder != null)
			{
				return entityData.name + '.' + remainder;
			}
			return entityData.name;
		}

		/// <summary>
		/// Given a mnemonicName returns just the Id part without the delimiters
		/// </summary>
		/// <param name="mnemonicName"></param>
		/// <returns></returns>
		public string GetIdFromMnemonic(string mnemonicName)
		{
			// Same split and unquoting, resolved by name. Example: Orders.Amount, with entity
			// Orders whose id is ORD, gives ORD.Amount.
			string entityName, remainder;
			GetFieldNameParts(mnemonicName, out entityName, out remainder, true);

			var entityData = this.FindEntityDataByName(entityName, true);
			if (entityData == null)
			{
				return mnemonicName;
			}
			if (remainder != null)
			{
				return entityData.id + '.' + remainder;
			}
			return entityData.id;
		}

		/// <summary>
		/// Given a mnemonicName returns the database name, delimited if delimiters are given
		/// </summary>
		/// <param name="mnemonicName"></param>
		/// <param name="delimiters"></param>
		/// <param name="forFilterDropdown"></param>
		/// <returns></returns>
		public string GetDbFromMnemonic(string mnemonicName, char[] delimiters, bool forFilterDropdown = false)
		{
			// The column part keeps any quotes here. Example: Orders.Amount, where Orders has db
			// name ORD_T, gives [ORD_T].[Amount] with delimiters '[' and ']', and ORD_T.Amount
			// when delimiters are null or start with a space. A bare entity name returns just the
			// db name, whatever the delimiters.
			string entityName, remainder;
			GetFieldNameParts(mnemonicName, out entityName, out remainder, false);

			var entityData = this.FindEntityDataByName(entityName, true);
			if (entityData == null)
			{
				return mnemonicName;
			}
			var dbName = new Entity(entityData, false).GetEffectiveDbName(forFilterDropdown);
			if (remainder == null)
			{
				return dbName;
			}
			if (delimiters != null && delimiters[0] == ' ')
			{
				delimiters = null;
			}
			if (delimiters != null && delimiters.Count() < 2)
			{
				throw new Exception("GetDbFrommnomonic requires that two delimiters be provided if any are.");
			}
			if (delimiters != null)
			{
				return string.Format("{0}{1}{2}{3}{4}{5}{6}", delimiters[0], dbName, delimiters[1], C_EntityColumnSeparator, delimiters[0], remainder, delimiters[1]);
			}
			return dbName + C_EntityColumnSeparator + remainder;
		}

		/// <summary>
		/// Matches text inside a brace pair that holds no other brace: {Orders.Amount}*{Orders.Qty}
		/// yields Orders.Amount and Orders.Qty.
		/// </summary>
		private static readonly Regex DataFieldRegex = new Regex("(?<={)[^{}]+(?=})", RegexOptions.Compiled);

		/// <summary>
		/// Return a list of columns in the formula
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="formulaText"></param>
		/// <param name="isMnemonic"></param>
		/// <returns>all column names in "{}" or non</returns>
		public string[] GetColumnNames(PageInfo pageInfo, string formulaText, bool isMnemonic)
		{
			// Converts ids to mnemonics first when isMnemonic is false, and keeps only names that
			// resolve to a column through GetColumn. The original text is returned, without
			// duplicates, in first-seen order.
			var l = new List<string>();
			foreach (Match m in DataFieldRegex.Matches(formulaText))
			{
				var name = m.Value;
				var mnemonic = isMnemonic ? name : pageInfo.GetMnemonicFromId(name);
				if (GetColumn(mnemonic) != null)
				{
					if (!l.Contains(name))
					{
						l.Add(name);
					}
				}
			}
			return l.ToArray();
		}

        /// <summary>
		/// Return a list of columns in the formula using EntityColumnMetadata
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="formulaText"></param>
		/// <param name="isMnemonic"></param>
		/// <returns>all column names in "{}" or non</returns>
		public string[] GetColumnNamesUsingMetadata(PageInfo pageInfo, string formulaText, bool isMnemonic)
		{
			// Returns every distinct brace content in first-seen order, without checking that it
			// resolves to a column.
			var l = new List<string>();
			foreach (Match m in DataFieldRegex.Matches(formulaText))
			{
				var name = m.Value;
				var mnemonic = isMnemonic ? name : pageInfo.GetMnemonicFromIdUsingMetadata(name);
				if (!l.Contains(name))
					l.Add(name);
			}
			return l.ToArray();
		}

		/// <summary>
		/// Splits at the first '.' only, so A.B.C gives entity A and column B.C. Trimming removes
		/// double quotes only from the ends of the column part.
		/// </summary>
		private void GetFieldNameParts(string fieldName, out string entityName, out string colName, bool removeDelimiters)
		{
			var i = fieldName.IndexOf('.');
			if (i != -1)
			{
				entityName = fieldName.Substring(0, i);
				colName = fieldName.Substring(i + 1);
				if (removeDelimiters)
				{
					colName = colName.Trim('"');
				}
			}
			else
			{
				entityName = fieldName;
				colName = null;
			}
		}

		// Given a fullName which should consist of an EntityName.ColumnName returns the EntityColumnMetadata and EntityName updatable
		public EntityColumnMetadata GetColumnMetaData(string fullName, bool isDbName = false)
		{
			// Text that starts with "=" or has no '.' is a formula, so it has no metadata. The
			// entity is found by name; the column is matched by alias unless isDbName is true.
			if (fullName.StartsWith("=")) // if Formula type
			{
				return null;
			}
			string entityName, colName;
			GetFieldNameParts(fullName, out entityName, out colName, true);
			if (colName == null)
			{
				// it's a formula
				return null;
			}

			var e = GetEntity(entityName, false, true);
			if (e == null)
			{
				return null;
			}
			e.MakeUpdatable();
			return e.ColumnMetadatas.GetMetadata(colName, !isDbName);
		}

		/// <summary>
		/// Returns EntityColumn or null. Uses Alias (mnemonic) name if isDbName is not true
		/// </summary>
		/// <param name="fullName"></param>
		/// <param name="isDbName"></param>
		/// <returns></returns>
		public EntityColumn GetColumn(string fullName, bool isDbName = false)
		{
			// The entity is resolved by name, including the parent. The column is matched by
			// alias, or by its actual database name when isDbName is true.
			string entityName, colName;
			GetFieldNameParts(fullName, out entityName, out colName, true);
			var e = GetEntity(entityName, false, true);
			if (e == null)
			{
				return null;
			}

			if (!isDbName)
			{
				return e.GetColumn(colName);
			}
			return e.GetColumnByActualName(colName);
		}

		/// <summary>
		/// Includes the parent. Hidden entries are found only in admin setups, and null is returned
		/// when nothing matches.
		/// </summary>
		public Entity GetById(string id)
		{
			return GetEntity(FindEntityDataById(id));
		}

		/// <summary>
		/// Returns an Entity by name or null
		/// </summary>
		/// <param name="identifier"></param>
		/// <param name="getById">if true identifier is an Id, use GetById instead</param>
		/// <param name="checkForColumn">if true then split identifier at first '.' and use first part only. Not used if getById true</param>
		/// <returns></returns>
		public Entity GetEntity(string identifier, bool getById = false, bool checkForColumn = true)
		{
			// Truncation at the first '.' happens before either lookup, so it applies to ids as
			// well. A found definition is wrapped and cached through GetEntity(EntityData).
			EntityData ed;

			if (checkForColumn)
			{
				var i = identifier.IndexOf('.');
				if (i != -1)
				{
					identifier = identifier.Substring(0, i);
				}
			}
			if (getById)
			{
				ed = FindEntityDataById(identifier, true);
			}
			else
			{
				ed = FindEntityDataByName(identifier, true);
			}
			if (ed != null)
			{
				return GetEntity(ed);
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug(string.Format("Could not find Entity '{0}' (GetById:{1})", identifier, getById));
			}
			return null;
		}

		/// <summary>
		/// With AliasAllEntities on, every entity is aliased except in filter dropdowns. When
		/// isDbName is true, the entity is resolved by db name, including the parent.
		/// </summary>
		public bool ShouldAlias(string entityName, bool isDbName = false, bool isFilterDropdown = false)
		{
			if (pageInfo.SetupData.General.AliasAllEntities && !isFilterDropdown)
			{
				return true;
			}
			this.GetEntity(entityName, isDbName); //In case entity was the only one with the datasource defined, the datasource needs to be defined before calling shouldAlias
			return ShouldAlias(isDbName ? FindEntityDataByDbName(entityName, true) : FindEntityDataByName(entityName), isFilterDropdown);
		}

		private bool ShouldAlias(EntityData entityData, bool isFilterDropdown = false)
		{
			if (pageInfo.SetupData.General.AliasAllEntities && !isFilterDropdown)
			{
				return true;
			}

			var entity = GetEntity(entityData);
			// The clone source is looked up in the setup's main entity collection, not necessarily
			// this one.
			var parentEntity = entity.ClonedFrom == null ? null :  pageInfo.SetupData.Entities.FindEntityDataById(entity.ClonedFrom);
			// For filter dropdowns, SQL objects are always aliased. A filter name that differs
			// from DbName is never aliased, and neither is a parameter entity.
			if (isFilterDropdown)
			{
				if (entity.ObjectType == "sql" || entity.FilterObjectType == "sql")
				{
					return true;
				}
				if (entity.GetEffectiveDbName(isFilterDropdown) != entity.DbName)
				{ // filter sql statement overrides
					return false;
				}
                if(entity.entityData.IsParameterEntity)
                {
                    return false;
                }
			}
			if (entity.ObjectType == "sql")
			{
				return true;
			}
			// Duplicate rule: when an entity with a lower index uses the same db name and data
			// source, this one is aliased unless the active role has a data object row for its id
			// or its clone source. Example: A (index 0) and B (index 1) both read table T on data
			// source 1. B is aliased, and A never is by this rule.
			foreach (var ed2 in IterateEntityData())
			{
				if (ed2.index < entity.Index && ed2.dbName ==  entity.DbName && ed2.dataSourceId == entity.DataSourceId)
				{
					if (!pageInfo.SetupData.Roles.ActiveRole.Security.DataObjectRows.Exists((DataObjectRow r) => r.ObjectName == entity.Id || parentEntity != null && r.ObjectName == parentEntity.id))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Return the "AliasName" (aka mnemonic) used for queries.
		/// </summary>
		/// <param name="entityName">Entity name without any delimiters</param>
		/// <param name="isDbname"></param>
		/// <returns></returns>
		public string GetDataObjectAliasName(string entityName, bool isDbname = false, bool forFilterDropdown = false)
		{
			// Transform entities use their effective db name, and AliasAllEntities uses the
			// entity's own alias. Otherwise the alias is built from the index, so index 4 gives
			// wrE4. Returns null for an unknown entity.
			var e = GetEntity(entityName, isDbname);
			if (e == null)
			{
				return null;
			}
			if (e.IsTransform)
			{
				return e.GetEffectiveDbName(forFilterDropdown);
			}
			if (pageInfo.SetupData.General.AliasAllEntities)
			{
				return e.GetDbAliasName();
			}
			return string.Format("wrE{0}", e.Index);
		}

		/// <summary>
		/// Return the actual name in the query to use for the Entity.
		/// </summary>
		/// <param name="entityName"></param>
		/// <param name="delimiters"></param>
		/// <param name="isDbname"></param>
		/// <param name="addSchema"></param>
		/// <returns></returns>
		public string GetDataObjectNameForSql(string entityName, char[] delimiters, bool isDbname = false, bool addSchema = true, bool isFilterDropdown = false)
		{
			// Resolves the entity by name, or by db name when isDbname is true, then builds the
			// reference below.
			Entity e = this.GetEntity(entityName, isDbname);
			return GetDataObjectNameForSql(e, delimiters, addSchema, isFilterDropdown);
		}

		/// <summary>
		/// An aliased entity is referred to by its alias. Otherwise the result is an optional
		/// schema prefix plus the effective db name, wrapped in the delimiters when they are given.
		/// </summary>
		private string GetDataObjectNameForSql(Entity entity, char[] delimiters, bool addSchema = true, bool isFilterDropdown = false)
		{
			if (ShouldAlias(entity.Name, false, isFilterDropdown))
			{
				return GetDataObjectAliasName(entity.Name, false, isFilterDropdown);
			}
			else
			{
				var objectType = isFilterDropdown && entity.HasFilterData ? entity.FilterObjectType : entity.ObjectType;
				// The schema is left out for sql objects, and for functions on a postgres data
				// source.
				var schema = (addSchema && objectType != "sql" && (!(objectType == "function") || !(entity.GetDataSource(isFilterDropdown).DbType == "postgres"))) ? entity.GetEffectiveSchema(isFilterDropdown, false) : "";
				if (delimiters != null)
				{
					if (delimiters.Count() < 2)
					{
						throw new Exception("GetDataObjectNameForSql requires that the dlimiters, if present, contains at least 2 elements");
					}
					if (!string.IsNullOrEmpty(schema))
					{
						// A schema with a non-word character or a leading digit is wrapped too.
						// Example: with delimiters '[' and ']' and db name Orders, schema dbo
						// gives dbo.[Orders], and schema my-schema gives [my-schema].[Orders].
						if (Regex.IsMatch(schema, @"\W|^\d"))
						{
							schema = string.Format("{0}{1}{2}.", delimiters[0], schema, delimiters[1]);
						}
						else
						{
							schema += ".";
						}
					}
					return string.Format("{0}{1}{2}{3}", schema, delimiters[0], entity.GetEffectiveDbName(isFilterDropdown), delimiters[1]);
				}
				return schema + entity.GetEffectiveDbName(isFilterDropdown);
			}
		}

		public Entity GetEntity(PageInfo pageInfo, string categoryName, string entityName)
		{
			return GetEntity(categoryName, entityName);
		}

		/// <summary>
		/// The category field is comma-separated. Example: "Sales,Finance" matches "Finance". An
		/// empty category matches only an empty categoryName.
		/// </summary>
		public Entity GetEntity(string categoryName, string entityName)
		{
			var ed = FindEntityDataByName(entityName);
			if (ed != null)
			{
				if ((string.IsNullOrEmpty(ed.category) && string.IsNullOrEmpty(categoryName)) || ed.category.Split(new char[] { ',' }).Contains(categoryName))
				{
					return GetEntity(ed);
				}
			}
			return null;
		}

		/// <summary>
		/// A null dataSourceId matches any data source; the lookup includes the parent.
		/// </summary>
		public Entity GetEntityByDbName(string entityDbName, int? dataSourceId = null)
		{
			return GetEntity(FindEntityDataByDbName(entityDbName, true, dataSourceId));
		}
		#endregion

		/// <summary>
		/// Returns null for null input. A new wrapper counts as local only when its data's id is a
		/// key in localCollection.
		/// </summary>
		internal Entity GetEntity(EntityData entityData)
		{
			Entity e = null;
			if (entityData == null) return null;
			if (entityList.TryGetValue(entityData.id, out e))
			{
				return e;
			}
			logger.Debug("No Local Entity exists for " + entityData.name + ", creating a new one");
			e = new Entity(entityData, localCollection.ContainsKey(entityData.id));
			Add(e, false);
			return e;
		}

		/// <summary>
		/// Takes the first local match in dictionary order. A hidden match masks the parent and
		/// returns null. The parent call uses its default, which also checks that parent's own
		/// parent.
		/// </summary>
		private EntityData FindEntityDataByName(string entityName, bool checkParent = true)
		{
			var ed = localCollection.Values.FirstOrDefault(x => x.name == entityName);
			if (ed != null)
				return ed.affinity == ObjectAffinity.Hide ? null : ed;
			if (!checkParent) return null;
			return this.ParentCollection?.FindEntityDataByName( entityName);
		}
		private EntityData FindEntityDataByDbName(string dbName, bool checkParent = true, int? dataSourceId = null)
		{
			var ed = localCollection.Values.FirstOrDefault(x => {
				if (x.dbName == dbName)
				{
					if (dataSourceId != null)
					{
						return x.dataSourceId == dataSourceId;
					}
					return true;
				}
				return false;
			});
			if (ed != null)
				return ed.affinity == ObjectAffinity.Hide ? null : ed;
			if (!checkParent) return null;
			// The parent lookup passes dataSourceId on, so the parent match respects the data
			// source.
			return this.ParentCollection?.FindEntityDataByDbName( dbName, true, dataSourceId);
		}
		/// <summary>
		/// A hidden entry is returned only in admin setups, and it still masks the parent in every
		/// setup.
		/// </summary>
		private EntityData FindEntityDataById(string id, bool checkParent = true)
		{
			EntityData ed = null;
			if (localCollection.TryGetValue(id, out ed))
			{
				return ed.affinity == ObjectAffinity.Hide && !pageInfo.SetupData.IsAdmin ? null : ed;
			}
			if (!checkParent) return null;
			return this.ParentCollection?.FindEntityDataById(id, true);
		}

		/// <summary>
		/// Converts each local column's value formula and sort/group formula from db names to
		/// aliases, the reverse of the conversion in SaveData.
		/// </summary>
		public void ConvertFormulaDbToAliasNames()
		{
			foreach (var kv in localCollection)
			{
				var e = new Entity(kv.Value, true);
				foreach (var cm in e.ColumnMetadatas.Items)
				{
					if (cm.ColumnValue != null)
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Update metadata column value for " + e.Name + "." + cm.ColumnName);
						}
						cm.SetColumnValue(CellFormula.ConvertDbToAliasNamesNoReportUsingMetadata(pageInfo, cm.ColumnValue));
					}
					if (!string.IsNullOrEmpty(cm.SortAndGroupByFormula))
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Update SortAndGroupByFormula for " + e.Name + "." + cm.ColumnName);
						}
						cm.SetSortAndGroupByFormula(CellFormula.ConvertDbToAliasNamesNoReportUsingMetadata(pageInfo, cm.SortAndGroupByFormula));
					}
				}
			}
		}

		#region IXmlSerializable Members

		/// <summary>
		/// Set by ReadXml and consumed by OnDeserialization, because loading needs a PageInfo with
		/// the parent configuration, and ReadXml has none.
		/// </summary>
		DataSet SerializedDataset;

		/// <summary>
		/// Checks local definitions only and throws on the first unknown data source id.
		/// </summary>
		internal void ValidateDataSources(DataSourceCollection dataSources)
		{
			foreach (var ed in localCollection.Values)
			{
				if (dataSources.GetItem(ed.dataSourceId) == null)
				{
					throw new Exception(string.Format("Entity: {0} has an invalid datasource_id: {1}", ed.name, ed.dataSourceId));
				}
			}
		}

		/// <summary>
		/// Column names in the entity table for display text and value, as read by LoadData.
		/// </summary>
		public static string TextField
		{
			get
			{
				return "entity_name";
			}
		}

		public static string DataField
		{
			get
			{
				return "db_name";
			}
		}

		/// <summary>
		/// Fills a schema-shaped DataSet through SaveData and converts its XML to JSON with
		/// Json.NET; LoadFromJson reverses the conversion.
		/// </summary>
		public string SaveToJson()
		{
			var ds = SetupData.GetQuaneVoSchema();
			this.SaveData(ds);
			var doc = new XmlDoc();
			doc.LoadXml(ds.GetXml());
			return Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc);
		}

		public XmlCDataSection SaveToCdata()
		{
			var ds = SetupData.GetQuaneVoSchema();
			this.SaveData(ds);
			var doc = new XmlDoc();
			return doc.CreateCDataSection(ds.GetXml());
		}

		/// <summary>
		/// The new collection is built with isStatic false and takes any parent from pageInfo.
		/// </summary>
		public static EntityCollection LoadFromJson(PageInfo pageInfo, string json)
		{
			var ds = SetupData.GetQuaneVoSchema();
			using (var reader = new StringReader(Newtonsoft.Json.JsonConvert.DeserializeXmlNode(json).InnerXml))
			{
				ds.ReadXml(reader);
			}
			return new EntityCollection(pageInfo, ds.Tables["entity"], false);
		}

		/// <summary>
		/// The CDATA text is read as plain DataSet XML.
		/// </summary>
		public static EntityCollection LoadFromCdata(PageInfo pageInfo, XmlCDataSection cdata)
		{
			var ds = SetupData.GetQuaneVoSchema();
			using (var reader = new StringReader(cdata.InnerText))
			{
				ds.ReadXml(reader);
			}
			return new EntityCollection(pageInfo, ds.Tables["entity"], false);
		}

		/// <summary>
		/// Returning null is the usual IXmlSerializable choice when no schema is provided.
		/// </summary>
		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Used for reading with the XmlSerializer
		/// </summary>
		/// <param name="reader"></param>
		public void ReadXml(System.Xml.XmlReader reader)
		{
			// Reads into the predefined schema without inferring one. Nothing is loaded until
			// OnDeserialization runs.
			this.SerializedDataset = SetupData.GetQuaneVoSchema();
			this.SerializedDataset.ReadXml(reader, System.Data.XmlReadMode.IgnoreSchema);
		}

		/// <summary>
		/// Called only when using XmlSerializer
		/// </summary>
		/// <param name="pageInfo">Called after the Datasource and parent entities load</param>
		public void OnDeserialization(PageInfo pageInfo)
		{
			// A second call does nothing, because the stored DataSet is cleared after loading.
			if (this.SerializedDataset != null)
			{
				this.LoadData(pageInfo, this.SerializedDataset.Tables["entity"], false);
				this.SerializedDataset = null;
			}
		}

		/// <summary>
		/// Used for writing the XML version with the XmlSerializer
		/// </summary>
		/// <param name="writer"></param>
		public void WriteXml(System.Xml.XmlWriter writer)
		{
			// Only local, non-hidden definitions are written, as SaveData does.
			DataSet ds = SetupData.GetQuaneVoSchema();
			this.SaveData(ds);
			ds.WriteXml(writer, System.Data.XmlWriteMode.IgnoreSchema);
		}

		#endregion

		/// <summary>
		/// Includes the parent; a hidden local entry masks the name.
		/// </summary>
		public bool ExistsName(string name)
		{
			return (this.FindEntityDataByName(name) != null);
		}

		/// <summary>
		/// This also removes any joins that reference removed entities
		/// </summary>
		/// <param name="dataSourceId"></param>
		/// <param name="entityNameList"></param>
		/// <param name="joinNameList"></param>
		public void RemoveAllForDataSourceId(int dataSourceId, List<string> entityNameList, List<string> joinNameList)
		{
			// ToList snapshots both sequences, because removing entries while enumerating a live
			// collection throws. Only local entities are removed. Each removed entity's name is
			// appended, and each join touching it is removed from the setup and recorded as
			// From,To.
			foreach (var entityData in localCollection.Values.Where(x => x.dataSourceId == dataSourceId).ToList())
			{
				entityNameList.Add(entityData.name);

				foreach (var join in pageInfo.SetupData.Joins.Where(x => x.EntityFromName == entityData.name || x.EntityToName == entityData.name).ToList())
				{
					joinNameList.Add(join.EntityFromName + "," + join.EntityToName);
					pageInfo.SetupData.Joins.Remove(join);
				}

				entityList.Remove(entityData.id);
				localCollection.Remove(entityData.id);
			}
		}

		/// <summary>
		/// Uses the full enumerator, so parent entities are included and their wrappers are cached.
		/// </summary>
		public List<Entity> ToList()
		{
			var l = new List<Entity>();
			foreach (var entity in this)
			{
				l.Add(entity);
			}
			return l;
		}
	}
}
