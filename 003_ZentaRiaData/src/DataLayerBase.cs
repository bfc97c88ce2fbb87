/*
 * Abstract gateway to a database. Subclasses supply three primitives: fetch a data set, list a
 * command's parameters, and run a command with or without a return value. Typed helpers are built
 * on these. The scalar helpers turn null or DBNull into a null result and convert anything else.
 * Overloads that take an IBaseObject fill parameters from the object's Fields by name, passing
 * null for any parameter that has no matching field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ZentaRia.Data
{
    public abstract class DataLayerBase
    {
        public abstract DataSet GetDataSet(string commandText, params object[] parameters);
        protected abstract IDataParameter[] GetParameters(string commandText);
        protected abstract object RunCommand(string commandText, bool retValue, params object[] parameters);

        public void Execute(string commandText, params object[] parameters)
        {
            // Runs the command without asking for a return value, and discards whatever comes
            // back.
            RunCommand(commandText, false, parameters);
        }

        public void Execute(string commandText, IBaseObject dataObject)
        {
            Execute(commandText, GetParameterValues(commandText, dataObject));
        }

        public bool? GetBool(string commandText, params object[] parameters)
        {
            object result = GetValue(commandText, parameters);
            // Convert.ToBoolean turns any nonzero number into true and accepts "True" or "False"
            // strings.
            if (result == null || result == DBNull.Value)
                return null;
            else
                return Convert.ToBoolean(result);
        }

        public bool? GetBool(string commandText, IBaseObject dataObject)
        {
            return GetBool(commandText, GetParameterValues(commandText, dataObject));
        }

        public DateTime? GetDateTime(string commandText, params object[] parameters)
        {
            object result = GetValue(commandText, parameters);
            if (result == null || result == DBNull.Value)
                return null;
            else
                return Convert.ToDateTime(result);
        }

        public Guid? GetGuid(string commandText, IBaseObject dataObject)
        {
            return GetGuid(commandText, GetParameterValues(commandText, dataObject));
        }

        public Guid? GetGuid(string commandText, params object[] parameters)
        {
            object result = GetValue(commandText, parameters);
            if (result == null || result == DBNull.Value)
                return null;
            else
                return (Guid)result;
        }

        public int? GetInt32(string commandText, params object[] parameters)
        {
            object result = GetValue(commandText, parameters);
            if (result == null || result == DBNull.Value)
                return null;
            else
                return Convert.ToInt32(result);
        }

        public int? GetInt32(string commandText, IBaseObject dataObject)
        {
            return GetInt32(commandText, GetParameterValues(commandText, dataObject));
        }

        public T GetIntEnum<T>(string commandText, T defaultValue, params object[] parameters)
        {
            // T must be an enum type, or Enum.ToObject throws. A result of 2 gives the member
            // whose value is 2, and a null result gives defaultValue.
            int? result = GetInt32(commandText, parameters);
            if (result != null)
                return (T)Enum.ToObject(typeof(T), result.Value);
            else
                return defaultValue;
        }

        public DataRow GetRow(string commandText, IBaseObject dataObject)
        {
            return GetRow(commandText, GetParameterValues(commandText, dataObject));
        }

        public DataRow GetRow(string commandText, params object[] parameters)
        {
            using (DataTable table = GetTable(commandText, parameters))
            {
                // Only the first row is returned, and any further rows are ignored.
                if (table.Rows.Count == 0)
                    return null;
                else
                    return table.Rows[0];
            }
        }

        public float? GetSingle(string commandText, params object[] parameters)
        {
            object result = GetValue(commandText, parameters);
            if (result == null || result == DBNull.Value)
                return null;
            else
                return Convert.ToSingle(result);
        }

        public float? GetSingle(string commandText, IBaseObject dataObject)
        {
            return GetSingle(commandText, GetParameterValues(commandText, dataObject));
        }

        public DataTable GetTable(string commandText, params object[] parameters)
        {
            // The data set must hold at least one table.
            return GetDataSet(commandText, parameters).Tables[0];
        }

        public object GetValue(string commandText, params object[] parameters)
        {
            return RunCommand(commandText, true, parameters);
        }

        public object GetValue(string commandText, IBaseObject dataObject)
        {
            return GetValue(commandText, GetParameterValues(commandText, dataObject));
        }

        /// <summary>
        /// These internal wrappers let DataCache reach the protected members of the layer it wraps.
        /// </summary>
        internal IDataParameter[] GetParametersInternal(string commandText)
        {
            return GetParameters(commandText);
        }

        internal object RunCommandInternal(string commandText, bool retValue, params object[] parameters)
        {
            return RunCommand(commandText, retValue, parameters);
        }

        protected string[] GetParametersNames(string commandText)
        {
            List<string> names = new List<string>();
            foreach (IDataParameter par in GetParameters(commandText))
            {
                names.Add(par.ParameterName);
            }
            return names.ToArray();
        }

        protected object[] GetParameterValues(string commandText, IBaseObject dataObject)
        {
            // The names keep the order GetParameters returns, so the values line up with the
            // parameters by position.
            string[] paramNames = GetParametersNames(commandText);
            List<object> paramValues = new List<object>();
            Dictionary<string, object> fields = dataObject.Fields;
            string fieldName;
            foreach (string paramName in paramNames)
            {
                // The first character, the parameter prefix, is dropped. For example, "@user_name"
                // becomes "user_name", the generated field name of a UserName property.
                fieldName = paramName.Substring(1).ToLower();
                if (fields.ContainsKey(fieldName))
                    paramValues.Add(fields[fieldName]);
                else
                    paramValues.Add(null);
            }
            return paramValues.ToArray();
        }

        /// <summary>
        /// DataCache puts this value in its cache keys, so each subclass used there must return a
        /// non-null Id.
        /// </summary>
        public virtual string Id { get { return null; } }
    }
}
