using System;

namespace ZentaRia.Mapper
{
    /// <summary>
    /// An attribute to specify a new mapping to an field of a class.
    /// </summary>
    /// <example>
    ///     Mapper.Map{A, B}(List{A} source)
    /// can convert all itens of list A to list B, and its inner fields and propertes.
    /// <code>
    ///     class A
    ///     {
    ///         public int Key = 2;
    ///     }
    ///
    ///     class B
    ///     {
    ///         [MappingAs("Key")]
    ///         public int PrimaryKey = -1;
    ///     }
    /// </code>
    /// <code>
    ///     var source = new List{A}();
    ///     source.Add(new A()); source.Add(new A());
    ///
    ///     var dest = Mapper.Map{A, B}(source);
    ///
    ///     Console.WriteLine("KEY: " + dest.First().PrimaryKey); // Prints "KEY: 2"
    /// </code>
    /// </example>
    public class MappingAsAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MappingAsAttribute"/> class.
        /// </summary>
        /// <param name="fieldName">The new name of the field.</param>
        public MappingAsAttribute(string fieldName)
        {
            // On a source member, the value is also written under this name. On a destination
            // member, a source member with this name fills it, ignoring case. A null FieldName
            // throws during destination lookup.
            FieldName = fieldName;
        }

        /// <summary>
        /// Gets or sets the new name of the field.
        /// </summary>
        /// <value>The new name of the field.</value>
        public string FieldName { get; set; }
    }
}
