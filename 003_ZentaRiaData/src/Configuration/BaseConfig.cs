/*
 * Gives typed access to the settings of one module, stored as Configuration rows. The constructor
 * loads all of the module's rows once. GetValue finds a row by name and converts its string to T.
 * SetValue formats T back to a string, adds a new row to the in-memory list when the key is
 * absent, and saves only when the stored string changed.
 */
using ZentaRia.Data.DataIntegration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZentaRia.Data.Configuration
{
    public abstract class BaseConfig
    {
        private List<Configuration> Source { get; set; }
        private string _module;

        public BaseConfig(string module)
        {
            this._module = module;
            Source = new List<Configuration>(Configuration.GetList(_module));
        }

        protected T GetValue<T>(string key, T defaultValue, IValueConverter converter = null)
        {
            // Names are matched ignoring case; if two rows share a name, the first one wins.
            Configuration config = Source.FirstOrDefault(i => i.Name.Equals(key, StringComparison.InvariantCultureIgnoreCase));
            
            if (config == null || config.Value == null)
                return defaultValue;

            // For a nullable T the conversion targets the underlying type. For example, int? turns
            // "42" into a boxed 42, which then casts back to int?.
            Type typearg = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object value;
            if (converter != null)
            {
                value = converter.Convert(config.Value, typearg, defaultValue);
            }
            else if (typearg.BaseType == typeof(Enum))
            {
                // Accepts an enum member name or a numeric string; Enum.Parse matches names
                // case-sensitively.
                value = Enum.Parse(typearg, config.Value);
            }
            else
            {
                // The invariant culture makes "1.5" parse the same way whatever the thread's
                // culture is, matching how SetValue writes values.
                value = Convert.ChangeType(config.Value, typearg, CultureInfo.InvariantCulture);
            }
            return (T)value;
        }

        protected void SetValue<T>(string key, T value, IValueConverter converter = null)
        {
            Configuration config = Source.FirstOrDefault(i => i.Name.Equals(key, StringComparison.InvariantCultureIgnoreCase));
            if (config == null)
            {
                config = new Configuration { Module = _module, Name = key };
                Source.Add(config);
            }

            string oldValue = config.Value;
            if (value == null)
                config.Value = null;
            else if (converter != null)
                config.Value = converter.ConvertBack(value, typeof(T)).ToString();
            else if (value is IFormattable)
                config.Value = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            else
                config.Value = value.ToString();

            // Strings are compared by value, so writing an unchanged value skips the database
            // round trip.
            if (config.Value != oldValue)
                config.Save();
        }
    }
}
