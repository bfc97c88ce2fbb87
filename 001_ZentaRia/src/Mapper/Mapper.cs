using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZentaRia.Mapper
{
    /// <summary>
    /// Class for mapping between enumerable objects and its fields and propierties.
    /// </summary>
    /// <example>
    ///     Mapper.Map{A, B}(List{A} source);
    /// can convert all itens of list A to list B, and its inner fields and propierties.
    /// <code>
    ///     class A
    ///     {
    ///         public int Key = 2;
    ///         public string Description { get; set; }
    ///     }
    ///
    ///     class B
    ///     {
    ///         public int Key = -1;
    ///         public string Description { get; set; }
    ///     }
    /// </code>
    /// <code>
    ///     var source = new List{A}();
    ///     source.Add(new A() {Key = 10, Description = "Description"}) ;
    ///
    ///     var dest = Mapper.Map{A, B}(source);
    ///
    ///     Console.WriteLine("KEY: " + dest.First().Key); // Prints "KEY: 10"
    ///     Console.WriteLine("Description: " + dest.First().Description); // Prints "Description: Description"
    /// </code>
    /// </example>
    public class Mapper
    {
        /// <summary>
        /// Map a list of objects type of TIn into objects type of TOut, down to its fields and propierties.
        /// </summary>
        /// <typeparam name="TIn">Type of objects that will be mapped.</typeparam>
        /// <typeparam name="TOut">Type of objects that will be the result.</typeparam>
        /// <param name="source">The source list of objects.</param>
        /// <returns>An array of TOut.</returns>
        public static TOut[] Map<TIn, TOut>(TIn[] source) where TIn : class where TOut : class
        {
            return MapInternal<TIn, TOut>(source).ToArray();
        }

        /// <summary>
        /// Maps a list of objects type of TIn into a list of objects type of TOut, down to its fields and propierties.
        /// </summary>
        /// <typeparam name="TIn">Type of objects that will be mapped.</typeparam>
        /// <typeparam name="TOut">Type of objects that will be the result.</typeparam>
        /// <param name="source">The source list of objects.</param>
        /// <returns>A list of TOut.</returns>
        public static List<TOut> Map<TIn, TOut>(List<TIn> source) where TIn : class where TOut : class
        {
            return MapInternal<TIn, TOut>(source);
        }

        /// <summary>
        /// Maps a list of objects type of TIn into a list of objects type of TOut, down to its fields and propierties
        /// </summary>
        /// <typeparam name="TIn">Type of objects that will be mapped.</typeparam>
        /// <typeparam name="TOut">Type of objects that will be the result.</typeparam>
        /// <param name="source">The source list of objects.</param>
        /// <returns>A list of TOut.</returns>
        public static IEnumerable<TOut> Map<TIn, TOut>(IEnumerable<TIn> source) where TIn : class where TOut : class
        {
            return MapInternal<TIn, TOut>(source);
        }

        /// <summary>
        /// Maps an object of TIn into an object of TOut, down to its fields and propierties
        /// </summary>
        /// <typeparam name="TIn">Type of object that will be mapped.</typeparam>
        /// <typeparam name="TOut">Type of object that will be the result.</typeparam>
        /// <param name="source">The source object.</param>
        /// <returns>An TOut object.</returns>
        public static TOut Map<TIn, TOut>(TIn source) where TIn : class where TOut : class
        {
            // Interfaces are built by InterfaceObjectFactory. A class needs a public parameterless
            // constructor, or Activator throws.
            var dest = typeof(TOut).IsInterface ? InterfaceObjectFactory.New<TOut>() : Activator.CreateInstance<TOut>();

            var tSource = typeof(TIn);
            var tDest = typeof(TOut);

            // Only public instance members are read. A member with MappingAs is written under each
            // alias and then under its own name.
            foreach (var field in tSource.GetFields())
            {
                var attrs = field.GetCustomAttributes(true);
                foreach (var mappingAttr in attrs.Where(a => a is MappingAsAttribute))
                {
                    SetValue(dest, tDest, ((MappingAsAttribute)mappingAttr).FieldName, field.GetValue(source));
                }
                // Fields are copied before properties, so a property that reaches the same target
                // overwrites the field's value.
                SetValue(dest, tDest, field.Name, field.GetValue(source));
            }

            foreach (var prop in tSource.GetProperties())
            {
                var attrs = prop.GetCustomAttributes(true);
                foreach (var mappingAttr in attrs.Where(a => a is MappingAsAttribute))
                {
                    SetValue(dest, tDest, ((MappingAsAttribute)mappingAttr).FieldName, prop.GetValue(source, null));
                }
                SetValue(dest, tDest, prop.Name, prop.GetValue(source, null));
            }

            return dest;
        }

        /// <summary>
        /// Eager. A null item throws when its members are read.
        /// </summary>
        private static List<TOut> MapInternal<TIn, TOut>(IEnumerable<TIn> source) where TIn : class where TOut : class
        {
            var output = new List<TOut>();

            foreach (var item in source)
            {
                output.Add(Map<TIn, TOut>(item));
            }

            return output;
        }

        /// <summary>
        /// Lookup order is exact field, exact property, then a field and then a property matched by
        /// name ignoring case or by a MappingAs alias. When nothing matches, the value is dropped.
        /// A type mismatch or a read-only property throws.
        /// </summary>
        private static void SetValue<T>(T obj, Type tDest, string name, object value) where T : class
        {
            var destField = tDest.GetField(name);
            if (destField != null)
            {
                destField.SetValue(obj, value);
                return;
            }

            var destProp = tDest.GetProperty(name);
            if (destProp != null)
            {
                destProp.SetValue(obj, value, null);
                return;
            }

            // When several fields match, the first one in GetFields order wins.
            destField = tDest.GetFields().FirstOrDefault(f => ((f.Name.ToLower() == name.ToLower()) || f.GetCustomAttributes(true).Any(
                            a => ((a is MappingAsAttribute) &&
                               (((MappingAsAttribute)a).FieldName.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
                          )));

            if (destField != null)
            {
                destField.SetValue(obj, value);
                return;
            }

            destProp = tDest.GetProperties().FirstOrDefault(p => ((p.Name.ToLower() == name.ToLower()) || p.GetCustomAttributes(true).Any(
                          a => ((a is MappingAsAttribute) &&
                             (((MappingAsAttribute)a).FieldName.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
                        )));

            if (destProp != null)
            {
                destProp.SetValue(obj, value, null);
            }
        }
    }
}
