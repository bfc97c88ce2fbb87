/*
 * Maps lists and single objects between classes by member name and by MappingAs alias, and to
 * interfaces through generated types.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZentaRia.Mapper;

namespace ZentaRia.Tests
{
    public class MapperTests
    {
        public class Source
        {
            public int Key = 2;
            /// <summary>
            /// Description is copied both to the same-named member and to Title.
            /// </summary>
            [MappingAs("Title")]
            public string Description { get; set; }
        }

        public class Destination
        {
            public int Key = -1;
            public string Title;
            public string Description { get; set; }
        }

        public interface INamed { string Description { get; set; } }
        public interface IKeyed : INamed { int Key { get; set; } }

        [Fact]
        public void MapsListsToClassesWithAliasesAndToInterfaces()
        {
            var source = new List<Source> { new Source { Key = 10, Description = "one" }, new Source { Key = 20, Description = "two" } };

            var dest = Mapper.Mapper.Map<Source, Destination>(source);

            Assert.Equal(new[] { 10, 20 }, dest.Select(d => d.Key));
            Assert.Equal("one", dest[0].Description);
            Assert.Equal("two", dest[1].Title);

            // Mapping to an interface returns a generated implementation. The same interface
            // reuses one type, while a different interface gets a different type.
            var keyed = Mapper.Mapper.Map<Source, IKeyed>(source[0]);
            Assert.Equal(10, keyed.Key);
            ((INamed)keyed).Description = "set";
            Assert.Equal("set", keyed.Description);
            Assert.NotSame(keyed.GetType(), Mapper.Mapper.Map<Source, INamed>(source[0]).GetType());
            Assert.Same(keyed.GetType(), Mapper.Mapper.Map<Source, IKeyed>(source[1]).GetType());
        }
    }
}
