using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;

namespace ZentaRia.Data
{
    /// <summary>
    /// An generic item to list generics <see cref="System.Enum"/> items.
    /// </summary>
    /// <typeparam name="T">Generic type.</typeparam>
    public class EnumItem<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZentaRia.Data.EnumItem&lt;T&gt;"/> class.
        /// </summary>
        /// <param name='value'>The item value.</param>
        /// <param name='resources'>Resource manager.</param>
        private EnumItem(T value, ResourceManager resources)
        {
            Value = value;

            // Titles are looked up in a fixed order. First the key "TypeName_Value" is tried, e.g.
            // "Color_Red" for Color.Red. Then the bare value name is tried. Last, the value name
            // itself is used, so Title is never null. resources must not be null.
            var codeName = string.Format("{0}_{1}", value.GetType().Name, value);
            var title = resources.GetString(codeName);

            if (title == null)
                title = resources.GetString(value.ToString());

            if (title == null)
                title = value.ToString();

            Title = title;
        }

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title { get; private set; }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public T Value { get; private set; }

        /// <summary>
        /// Gets the list of <see cref="EnumItem&lt;T&gt;"/>.
        /// </summary>
        /// <param name="resources">The resource.</param>
        /// <returns>
        /// Retutn the list of <see cref="EnumItem&lt;T&gt;"/> with all <see cref="System.Enum"/> items.
        /// </returns>
        public static IEnumerable<EnumItem<T>> GetList(ResourceManager resources)
        {
            // Enum.GetValues throws ArgumentException when T is not an enum type.
            return GetList(Enum.GetValues(typeof(T)).OfType<T>(), resources);
        }

        /// <summary>
        /// Gets the list of <see cref="EnumItem&lt;T&gt;"/>.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="resources">The resources.</param>
        /// <returns>
        /// Retutn the list of <see cref="EnumItem&lt;T&gt;"/> with all <see cref="System.Enum"/> items in the specified list.
        /// </returns>
        public static IEnumerable<EnumItem<T>> GetList(IEnumerable<T> list, ResourceManager resources)
        {
            // Built eagerly, so titles come from the current UI culture at the time of the call,
            // not the time of enumeration.
            var result = new List<EnumItem<T>>();

            foreach (var item in list)
                result.Add(new EnumItem<T>(item, resources));

            return result;
        }
    }
}
