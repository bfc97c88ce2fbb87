/*
 * A data layer that wraps another and memoizes its GetDataSet results in a dictionary shared by
 * the whole process. The key is built from the wrapped layer's Id, the command text and the
 * parameter hash codes. Entries expire after a timeout of five minutes by default. A zero timeout
 * makes entries never expire and also writes each result to an XML file in a configured folder,
 * which is read back before any query runs. Parameter discovery and commands run through
 * RunCommand go straight to the wrapped layer without caching.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;

namespace ZentaRia.Data
{
    public class DataCache : DataLayerBase
    {
        /// <summary>
        /// The number 5 is read as minutes by the int constructor.
        /// </summary>
        public DataCache(DataLayerBase dataLayer)
            : this(dataLayer, 5)
        {
        }

        public DataCache(DataLayerBase dataLayer, TimeSpan timeout)
        {
            this._dataLayer = dataLayer;
            this._timeout = timeout;
        }

        /// <summary>
        /// ttl is in minutes. A value of 0 gives TimeSpan.Zero, which selects the never-expiring,
        /// file-backed mode.
        /// </summary>
        public DataCache(DataLayerBase dataLayer, int ttl)
            : this(dataLayer, new TimeSpan(0, ttl, 0))
        {
        }

        private DataLayerBase _dataLayer;
        private TimeSpan _timeout;

        /// <summary>
        /// The dictionary is static, so every DataCache instance shares it. Entries from different
        /// wrapped layers are kept apart only by the Id part of the key. A single lock serves all
        /// keys, so one slow query delays misses on every other key.
        /// </summary>
        private static ConcurrentDictionary<string, CacheStruct> _cache = new ConcurrentDictionary<string, CacheStruct>();
        private static object _lock = new object();

        private string GetKey(string commandText, params object[] parameters)
        {
            // The wrapped layer must supply a non-null Id, because ToLower is called on it. Only
            // hash codes make up the key. For example, parameters (5, null) append "-5-NULL",
            // because an int's hash code is its own value. The Id and command text are lower-cased
            // first, so their case does not change the key.
            string key = String.Format("{0:X}-{1:X}", _dataLayer.Id.ToLower().GetHashCode(), commandText.ToLower().GetHashCode());
            foreach (object p in parameters)
            {
                if (p == null)
                    key += "-NULL";
                else
                    key += String.Format("-{0:X}", p.GetHashCode());
            }
            return key;
        }

        private string GetFileName(string key)
        {
            // Without the TempUploadFiles app setting, no file is read or written.
            if (ConfigurationManager.AppSettings["TempUploadFiles"] == null)
                return null;
            else
                return Path.Combine(ConfigurationManager.AppSettings["TempUploadFiles"], key);
        }

        public override DataSet GetDataSet(string commandText, params object[] parameters)
        {
            string key = GetKey(commandText, parameters);

            DataSet dataSet = null;
            // The dictionary is read here outside the lock, while other threads may be writing to
            // it inside: a concurrent dictionary allows that.
            if (!_cache.ContainsKey(key) || _cache[key].Expiration < DateTime.Now)
            {
                lock (_lock)
                {
                    if (!_cache.ContainsKey(key) || _cache[key].Expiration < DateTime.Now)
                    {
                        string fileName = null;
                        if (_timeout.Equals(TimeSpan.Zero))
                            fileName = GetFileName(key);

                        // An unreadable or malformed file is ignored, and the query then runs
                        // against the wrapped layer.
                        if (fileName != null && File.Exists(fileName))
                        {
                            try
                            {
                                DataSet set = new DataSet();
                                set.ReadXml(fileName);
                                dataSet = set;
                            }
                            catch { }
                        }

                        if (dataSet == null)
                        {
                            dataSet = _dataLayer.GetDataSet(commandText, parameters);

                            if (fileName != null)
                            {
                                try
                                {
                                    // With its schema, so that the columns read back with their types.
                                    dataSet.WriteXml(fileName, XmlWriteMode.WriteSchema);
                                }
                                catch { }
                            }
                        }

                        DateTime expiration;
                        // A zero timeout stores the entry until the process ends. Otherwise a
                        // 5-minute timeout set at 10:00 expires the entry at 10:05.
                        if (_timeout == TimeSpan.Zero)
                            expiration = DateTime.MaxValue;
                        else
                            expiration = DateTime.Now.Add(_timeout);

                        CacheStruct item = new CacheStruct { Data = dataSet, Expiration = expiration };
                        // Updating and adding both happen under the lock, so two writers can't
                        // race between the check and the add.
                        if (_cache.ContainsKey(key))
                            _cache[key] = item;
                        else
                            _cache.TryAdd(key, item);
                    }
                }
            }
            // The entry is read again outside the lock. It was either just written or found fresh
            // by the check above.
            return _cache[key].Data;
        }

        protected override IDataParameter[] GetParameters(string commandText)
        {
            return _dataLayer.GetParametersInternal(commandText);
        }

        protected override object RunCommand(string commandText, bool retValue, params object[] parameters)
        {
            return _dataLayer.RunCommandInternal(commandText, retValue, parameters);
        }

    }
}
