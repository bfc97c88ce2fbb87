/*
 * Base class for objects mapped to stored procedures by attributes. The class-level
 * IntegrationObject attribute names the save, delete and get-one procedures, and
 * IntegrationProperty attributes mark the properties stored as columns. Reload(DataRow) copies
 * each mapped column into its property by reflection. Fields goes the other way, producing a map
 * of lower-case names to values that the data layer matches to procedure parameters.
 * DictionaryProperty properties are packed, grouped by field name, into JSON objects kept in
 * DicSource between load and save. Save runs the save procedure and then reloads the object from
 * the value the procedure returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using ZentaRia.Data.ContentObjects;

namespace ZentaRia.Data.DataIntegration
{
    [DataContract]
    public abstract class BaseIntegrationObject : IBaseObject
    {
        #region Constructors and Destructor

        protected BaseIntegrationObject()
        {
            // DicSource has to exist before Reload or Fields runs, so the other constructors chain
            // to this one.
            DicSource = new Dictionary<string, Dictionary<string, object>>();
        }

        protected BaseIntegrationObject(object id)
            : this()
        {
            // Loads the object through the get-one procedure. If no procedure is declared or no
            // row comes back, the properties keep their defaults.
            Reload(id);
        }

        protected BaseIntegrationObject(DataRow row)
            : this()
        {
            Reload(row);
        }
        #endregion

        #region Static methods

        /// <summary>
        /// Page numbers start at 1. Page 3 with size 10 gives a zero-based index of 20 and a
        /// one-based index of 21, and page 1 gives 0.
        /// </summary>
        public static int GetBaseOneIndex(int pageNumber, int pageSize)
        {
            return GetBaseZeroIndex(pageNumber, pageSize) + 1;
        }

        public static int GetBaseZeroIndex(int pageNumber, int pageSize)
        {
            return pageNumber * pageSize - pageSize;
        }

        #endregion

        #region Public methods and properties

        /// <summary>
        /// A property without a FieldName gets a generated name, so CreatedBy is stored as
        /// "created_by". Property keys are lower-cased, while dictionary columns are added under
        /// their FieldName as given. Two entries with the same key make Add throw.
        /// </summary>
        public virtual Dictionary<string, object> Fields
        {
            get
            {
                Dictionary<string, object> fields = new Dictionary<string, object>();

                Type t = this.GetType();
                IntegrationPropertyAttribute propertyAtt;
                string fieldName;
                object value;
                foreach (PropertyInfo p in t.GetProperties())
                {
                    propertyAtt = p.GetCustomAttributes(true).FirstOrDefault(att => att is IntegrationPropertyAttribute) as IntegrationPropertyAttribute;
                    // ReadOnly properties are only loaded, never sent back; None ones neither.
                    if (propertyAtt != null && propertyAtt.Mode != StoreMode.ReadOnly && propertyAtt.Mode != StoreMode.None)
                    {
                        fieldName = string.IsNullOrEmpty(propertyAtt.FieldName) ? GenerateFieldName(p.Name) : propertyAtt.FieldName;
                        value = p.GetValue(this, null);
                        // The converter maps the property value back to its stored form before it
                        // is sent.
                        if (propertyAtt.ValueConverter != null)
                            value = propertyAtt.ValueConverter.ConvertBack(value, p.PropertyType);
                        fields.Add(fieldName.ToLower(), value);
                    }
                }

                // Building the dictionaries also writes the current property values into
                // DicSource.
                Dictionary<string, string> dics = GetDictionaries();
                foreach (string dictionaryField in dics.Keys)
                    fields.Add(dictionaryField, dics[dictionaryField]);

                return fields;
            }
        }

        public virtual bool Delete()
        {
            IntegrationObjectAttribute attr = FindAttribute(a => !String.IsNullOrEmpty(a.DeleteProcedure));
            if (attr == null)
                return false;

            try
            {
                // A null result makes Value throw, and that exception, like any error from the
                // procedure, is caught and turned into false. A content object's file is deleted
                // only after the database reports success.
                if (DataSource.GetBool(attr.DeleteProcedure, this).Value)
                {
                    if (this is IContentObject)
                        ((IContentObject)this).DeleteCurrentFile();
                    return true;
                }
                else
                    return false;
            }
            catch { return false; }
        }

        public virtual bool Save()
        {
            IntegrationObjectAttribute attr = FindAttribute(a => !String.IsNullOrEmpty(a.SaveProcedure));
            if (attr == null)
                return false;

            // The file is saved before the procedure runs. If the procedure returns null, the new
            // file is deleted; on success, the previous file is removed instead. Exceptions from
            // the procedure are not caught here, unlike in Delete.
            if (this is IContentObject)
                ((IContentObject)this).SaveCurrentFile();

            object result = DataSource.GetValue(attr.SaveProcedure, this);
            if (result == null)
            {
                if (this is IContentObject)
                    ((IContentObject)this).DeleteCurrentFile();
                return false;
            }

            if (this is IContentObject)
                ((IContentObject)this).DeleteLastFile();

            // The returned value is used as the id for the get-one procedure. This way the object
            // picks up values the database assigned, such as the identity and the Created and
            // Modified dates.
            Reload(result);
            return true;
        }

        #endregion


        #region Protected static methods and properties

        protected abstract DataLayerBase DataSource { get; }

        /// <summary>
        /// Uses the same total-count rule as BaseObjectUtility.FromDataSet, but through this
        /// class's FromTable, which also handles types without a DataRow constructor.
        /// </summary>
        protected static ObjectPager<T> FromDataSet<T>(DataSet set, int pageSize) where T : BaseIntegrationObject
        {
            T[] records = FromTable<T>(set.Tables[0]);
            if (records == null)
                return null;

            int totalRecordCount;
            if (set.Tables.Count > 1)
            {
                try
                {
                    totalRecordCount = Convert.ToInt32(set.Tables[1].Rows[0][0]);
                }
                catch
                {
                    totalRecordCount = records.Length;
                }
            }
            else
                totalRecordCount = records.Length;

            return new ObjectPager<T>(records, totalRecordCount, pageSize);
        }

        protected static T FromRow<T>(DataRow row) where T : BaseIntegrationObject
        {
            if (row == null)
                return null;

            // A DataRow constructor is preferred. Otherwise the parameterless constructor, public
            // or not, is used and the row is loaded with Reload. A type must have one of the two,
            // or ctor is null and Invoke throws.
            T obj = BaseObjectUtility.FromRow<T>(row);
            if (obj == null)
            {
                ConstructorInfo ctor = BaseObjectUtility.GetContructor<T>();
                obj = (T)ctor.Invoke(new object[0]);
                obj.Reload(row);
            }

            return obj;
        }

        protected static T[] FromTable<T>(DataTable table) where T : BaseIntegrationObject
        {
            // A null result here means T has no DataRow constructor, not that the table was empty;
            // an empty table gives an empty array.
            T[] objs = BaseObjectUtility.FromTable<T>(table);
            if (objs == null)
            {
                ConstructorInfo ctor = BaseObjectUtility.GetContructor<T>();
                List<T> items = new List<T>();
                T obj;
                foreach (DataRow row in table.Rows)
                {
                    obj = (T)ctor.Invoke(new object[0]);
                    obj.Reload(row);
                    if (obj != null)
                    {
                        items.Add(obj);
                    }
                }
                objs = items.ToArray();
            }
            return objs;
        }

        #endregion

        #region Private methods

        protected virtual void Reload(object id)
        {
            IntegrationObjectAttribute attr = FindAttribute(att => !String.IsNullOrEmpty(att.GetOneProcedure));
            if (attr != null)
                Reload(attr.GetOneProcedure, id);
        }

        /// <summary>
        /// The id is passed as the only parameter. If no row comes back, the object is left
        /// unchanged.
        /// </summary>
        protected virtual void Reload(string procedure, object id)
        {
            DataRow row = DataSource.GetRow(procedure, id);
            if (row != null)
                Reload(row);
        }

        /// <summary>
        /// The object itself is passed as the source of parameters, so they are filled by name from
        /// Fields.
        /// </summary>
        protected virtual void Reload()
        {
            IntegrationObjectAttribute attr = FindAttribute(att => !String.IsNullOrEmpty(att.GetOneProcedure));

            if (attr != null)
            {
                DataRow row = DataSource.GetRow(attr.GetOneProcedure, this);
                if (row != null)
                    Reload(row);
            }
        }

        /// <summary>
        /// Every mapped, readable property needs a matching column in the row, because the DataRow
        /// indexer throws ArgumentException for an unknown column name.
        /// </summary>
        protected virtual void Reload(DataRow row)
        {
            if (row == null)
                return;

            Type type = GetType();
            IntegrationPropertyAttribute propertyAtt;
            string fieldName;
            Type propertyType;
            object value;
            foreach (PropertyInfo p in type.GetProperties())
            {
                propertyAtt = p.GetCustomAttributes(true).FirstOrDefault(att => att is IntegrationPropertyAttribute) as IntegrationPropertyAttribute;
                // WriteOnly properties are sent on save but never loaded; None ones neither.
                if (propertyAtt != null && propertyAtt.Mode != StoreMode.WriteOnly && propertyAtt.Mode != StoreMode.None)
                {
                    fieldName = string.IsNullOrEmpty(propertyAtt.FieldName) ? GenerateFieldName(p.Name) : propertyAtt.FieldName;
                    propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;

                    // A converter receives the raw cell, DBNull included, together with the
                    // default value, and decides what to return.
                    if (propertyAtt.ValueConverter != null)
                    {
                        value = propertyAtt.ValueConverter.Convert(row[fieldName], propertyType, propertyAtt.DefaultValue);
                    }
                    else if (row[fieldName] == null || row[fieldName] == DBNull.Value)
                    {
                        value = propertyAtt.DefaultValue;
                    }
                    else if (propertyType.BaseType == typeof(Enum))
                    {
                        // An enum may be stored by name or by number. For example, "Active" is
                        // parsed, while 2 becomes the member whose value is 2.
                        if (row[fieldName] is string)
                            value = Enum.Parse(propertyType, row[fieldName] as string);
                        else
                            value = Enum.ToObject(propertyType, row[fieldName]);
                    }
                    else
                        value = Convert.ChangeType(row[fieldName], propertyType);

                    p.SetValue(this, value, null);
                }
            }

            // Dictionary properties are loaded from the same row after the plain columns.
            LoadDictionaries(row);
        }

        /// <summary>
        /// GetCustomAttributes(true) also searches base classes. The first IntegrationObject
        /// attribute that satisfies the predicate is returned, or null if none does.
        /// </summary>
        private IntegrationObjectAttribute FindAttribute(Func<IntegrationObjectAttribute, bool> predicate)
        {
            Type type = GetType();
            return type.GetCustomAttributes(true).FirstOrDefault(
                att => att is IntegrationObjectAttribute
                && predicate((IntegrationObjectAttribute)att)
                ) as IntegrationObjectAttribute;
        }

        /// <summary>
        /// Each upper-case letter is lower-cased and, except at the start, preceded by an
        /// underscore. "ConfigurationId" becomes "configuration_id", and "URLPath" becomes
        /// "u_r_l_path".
        /// </summary>
        private string GenerateFieldName(string propertyName)
        {
            string fieldName = "";
            foreach (char c in propertyName)
            {
                if (char.IsUpper(c))
                {
                    if (fieldName != "")
                        fieldName += "_";
                    fieldName += c.ToString().ToLower();
                }
                else
                    fieldName += c;
            }
            return fieldName;
        }

        /// <summary>
        /// Maps each JSON field name to its key-value pairs. Keys loaded from a column that no
        /// property maps are kept and written back on save.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> DicSource { get; set; }
        private Dictionary<string, string> GetDictionaries()
        {
            Type type = GetType();
            DictionaryPropertyAttribute propertyAtt;
            object value;
            foreach (PropertyInfo p in type.GetProperties())
            {
                propertyAtt = p.GetCustomAttributes(true).FirstOrDefault(att => att is DictionaryPropertyAttribute) as DictionaryPropertyAttribute;
                // ReadOnly properties are not written here. Their loaded entries still stay in
                // DicSource, so they are serialized unchanged.
                if (propertyAtt != null && propertyAtt.Mode != StoreMode.ReadOnly && propertyAtt.Mode != StoreMode.None)
                {
                    value = p.GetValue(this, null);
                    if (propertyAtt.ValueConverter != null)
                        value = propertyAtt.ValueConverter.ConvertBack(value, p.PropertyType);

                    if (!DicSource.ContainsKey(propertyAtt.FieldName))
                        DicSource.Add(propertyAtt.FieldName, new Dictionary<string, object>());

                    if (DicSource[propertyAtt.FieldName].ContainsKey(p.Name))
                        DicSource[propertyAtt.FieldName][p.Name] = value;
                    else
                        DicSource[propertyAtt.FieldName].Add(p.Name, value);
                }
            }
            Dictionary<string, string> result = new Dictionary<string, string>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            foreach (string fieldName in DicSource.Keys)
            {
                result.Add(fieldName, serializer.Serialize(DicSource[fieldName]));
            }
            return result;
        }

        private void LoadDictionaries(DataRow row)
        {
            Type type = GetType();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Each load starts from an empty map, so nothing from an earlier row carries over.
            DicSource = new Dictionary<string, Dictionary<string, object>>();

            DictionaryPropertyAttribute propertyAtt;
            Type propertyType;
            string json;
            Dictionary<string, object> dic;
            object value;
            foreach (PropertyInfo p in type.GetProperties())
            {
                propertyAtt = p.GetCustomAttributes(true).FirstOrDefault(att => att is DictionaryPropertyAttribute) as DictionaryPropertyAttribute;
                if (propertyAtt != null && propertyAtt.Mode != StoreMode.WriteOnly && propertyAtt.Mode != StoreMode.None)
                {
                    propertyType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;

                    if (!DicSource.ContainsKey(propertyAtt.FieldName))
                    {
                        // Each column is parsed only once, even when several properties share it.
                        // A null or DBNull cell gives an empty map.
                        json = row[propertyAtt.FieldName] as string;
                        if (string.IsNullOrEmpty(json))
                            DicSource.Add(propertyAtt.FieldName, new Dictionary<string, object>());
                        else
                            DicSource.Add(propertyAtt.FieldName, serializer.Deserialize<Dictionary<string, object>>(json));
                    }

                    dic = DicSource[propertyAtt.FieldName];
                    // A missing key or a null value gives the attribute's default value.
                    if (!dic.ContainsKey(p.Name) || dic[p.Name] == null)
                    {
                        value = propertyAtt.DefaultValue;
                    }
                    else if (propertyAtt.ValueConverter != null)
                    {
                        value = propertyAtt.ValueConverter.Convert(dic[p.Name], propertyType, propertyAtt.DefaultValue);
                    }
                    else if (propertyType.BaseType == typeof(Enum))
                    {
                        if (dic[p.Name] is string)
                            value = Enum.Parse(propertyType, dic[p.Name] as string);
                        else
                            value = Enum.ToObject(propertyType, dic[p.Name]);
                    }
                    else if (propertyType == typeof(Guid))
                        value = new Guid(dic[p.Name] as string);
                    else
                        value = Convert.ChangeType(dic[p.Name], propertyType);

                    p.SetValue(this, value, null);
                }
            }
        }

        #endregion
    }
}
