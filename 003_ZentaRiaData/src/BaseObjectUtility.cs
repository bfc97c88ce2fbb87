/*
 * Builds typed objects from ADO.NET data by reflection. For each row it finds a constructor of T
 * that takes a DataRow, public or not, and invokes it. FromTable collects one object per row, and
 * FromDataSet wraps the first table's objects in a pager. FromRow and FromTable return null when T
 * has no such constructor, so callers can fall back to another way of building objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace ZentaRia.Data
{
    public static class BaseObjectUtility
    {
        public static ObjectPager<T> FromDataSet<T>(DataSet set, int pageSize) where T : class
        {
            // The set must hold at least one table, since the first table is taken without a
            // check.
            T[] records = BaseObjectUtility.FromTable<T>(set.Tables[0]);
            if (records == null)
                return null;

            int totalRecordCount;
            // Paging procedures can return a second result with the full row count. For example,
            // 10 rows with a second table holding 57 gives a total of 57. If that cell is missing
            // or can't be converted, the total falls back to the number of rows loaded.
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

        public static T FromRow<T>(DataRow row) where T : class
        {
            ConstructorInfo ctor = BaseObjectUtility.GetContructor<T>(typeof(DataRow));
            if (ctor == null)
                return null;
            else
                return (T)ctor.Invoke(new object[] { row });
        }

        public static T[] FromTable<T>(DataTable table) where T : class
        {
            List<T> items = new List<T>();
            ConstructorInfo ctor = BaseObjectUtility.GetContructor<T>(typeof(DataRow));
            if (ctor == null)
                return null;
            T obj;
            foreach (DataRow row in table.Rows)
            {
                obj = (T)ctor.Invoke(new object[] { row });
                if (obj != null)
                {
                    items.Add(obj);
                }
            }
            return items.ToArray();
        }

        public static ConstructorInfo GetContructor<T>(params Type[] parameters)
        {
            // A null array is treated as empty, so the lookup finds the parameterless constructor.
            if (parameters == null)
                parameters = new Type[0];

            Type t = typeof(T);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Returns null when no constructor matches the parameter types exactly.
            return t.GetConstructor(flags, null, parameters, null);

        }
    }
}
