/*
 * Runs the parts of the data library that need no database: value converters, the key-and-JSON
 * converter, a CacheBase subclass, row-to-object and paging helpers, and the Access connection
 * string. Most converter checks pass a value through ConvertBack and then Convert and compare the
 * result with the original. Convert's third argument is the fallback value used when the stored
 * value is empty or DBNull.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net.Mail;
using System.Text;
using Xunit;
using ZentaRia.Data;
using ZentaRia.Data.DataIntegration.Converters;
using ZentaRia.Data.DataIntegration.DataTypes;
using ZentaRia.Data.MsAccess;

namespace ZentaRia.Tests
{
    /// <summary>The parts of 003_ZentaRiaData that need no database.</summary>
    public class DataUtilityTests
    {
        [Fact]
        public void ConvertersRoundTripTheirValues()
        {
            // Items are joined with ";" and the result starts and ends with one, while a ";"
            // inside an item is escaped with a backslash, so {"a;b","c"} becomes ";a\;b;c;". An
            // item that ends in a backslash, and an empty list, both round trip. DBNull returns
            // the fallback list itself, not a copy.
            var list = new StringListConverter();
            var stored = list.ConvertBack(new List<string> { "a;b", "c" }, typeof(List<string>));
            Assert.Equal(@";a\;b;c;", stored);
            Assert.Equal(new[] { "a;b", "c" }, (List<string>)list.Convert(stored, typeof(List<string>), null));
            var folders = new List<string> { @"C:\dir\", "x" };
            Assert.Equal(folders, (List<string>)list.Convert(list.ConvertBack(folders, typeof(List<string>)), typeof(List<string>), null));
            Assert.Empty((List<string>)list.Convert(list.ConvertBack(new List<string>(), typeof(List<string>)), typeof(List<string>), null));
            var fallback = new List<string> { "x" };
            Assert.Same(fallback, list.Convert(DBNull.Value, typeof(List<string>), fallback));

            // Cultures are stored by their name, so "es-CO" comes back as the same culture.
            Assert.Equal("es-CO", ((CultureInfo)new CultureConverter().Convert("es-CO", typeof(CultureInfo), null)).Name);
            Assert.Equal("es-CO", new CultureConverter().ConvertBack(new CultureInfo("es-CO"), typeof(CultureInfo)));
            var encoding = new EncodingConverter();
            Assert.Equal(Encoding.UTF8.WebName, ((Encoding)encoding.Convert(encoding.ConvertBack(Encoding.UTF8, typeof(Encoding)), typeof(Encoding), null)).WebName);
            // An empty stored value yields the fallback encoding instance. An encoding fetched by
            // code page keeps that code page through the round trip.
            Assert.Same(Encoding.ASCII, encoding.Convert("", typeof(Encoding), Encoding.ASCII));
            Assert.Equal(1252, ((Encoding)encoding.Convert(encoding.ConvertBack(Encoding.GetEncoding(1252), typeof(Encoding)), typeof(Encoding), null)).CodePage);
            var mail = new MailConverter();
            // The display name and the address both survive being stored as one string.
            var address = (MailAddress)mail.Convert(mail.ConvertBack(new MailAddress("bob@example.org", "Bob"), typeof(MailAddress)), typeof(MailAddress), null);
            Assert.Equal("Bob", address.DisplayName);
            Assert.Equal("bob@example.org", address.Address);
            // A relative URI containing a space comes back as the same unescaped text.
            Assert.Equal("../a b", new UriConverter().ConvertBack(new UriConverter().Convert("../a b", typeof(Uri), null), typeof(Uri)));
        }

        [Fact]
        public void DefaultPropertyTypesAreStoredAsKeyAndJson()
        {
            // The stored form is the key, a colon, then the JSON. For Location the key joins the
            // country, region and city codes, so "CO"+"DC"+"BOG" gives "CODCBOG". LocationCode
            // itself is left out of the JSON and rebuilt on read, and a colon inside City still
            // reads back intact.
            var location = new BaseConverter<Location>();
            var stored = (string)location.ConvertBack(new Location { CountryCode = "CO", RegionCode = "DC", CityCode = "BOG", City = "Bogotá: capital" }, typeof(Location));
            Assert.StartsWith("CODCBOG:{", stored);
            Assert.DoesNotContain("LocationCode", stored);
            var read = (Location)location.Convert(stored, typeof(Location), null);
            Assert.Equal("Bogotá: capital", read.City);
            Assert.Equal("CODCBOG", read.LocationCode);

            // The PersonId key is Number, a dash, then DV, giving "123-4". Type comes back from
            // the JSON, and a value of another type converts to null.
            var person = new BaseConverter<PersonId>();
            stored = (string)person.ConvertBack(new PersonId { Number = "123", DV = "4", Type = IdType.Nit }, typeof(PersonId));
            Assert.StartsWith("123-4:{", stored);
            var id = (PersonId)person.Convert(stored, typeof(PersonId), null);
            Assert.Equal(IdType.Nit, id.Type);
            Assert.Equal("123-4", id.FullDoc);
            Assert.Null(person.ConvertBack("not a person", typeof(PersonId)));
        }

        /// <summary>
        /// Loads counts each reload. Lifetime sets the expiration relative to now, and During runs
        /// inside the load so a test can observe IsExpired mid-load.
        /// </summary>
        private class Counter : CacheBase<int>
        {
            public int Loads;
            public TimeSpan Lifetime;
            public Action During;
            protected override object ObtainLock { get { return this; } }
            protected override int GetValue(out DateTime expiration)
            {
                expiration = DateTime.Now + Lifetime;
                if (During != null) During();
                return ++Loads;
            }
        }

        [Fact]
        public void CacheReloadsOnlyAfterExpiry()
        {
            // A new cache is expired, and its first read loads 1 while the second reuses it. A
            // negative lifetime sets an expiration that has already passed, so each read reloads,
            // giving 1 and then 2. IsExpired is still true during the first load, so the
            // expiration only takes effect after GetValue returns.
            var cache = new Counter { Lifetime = TimeSpan.FromHours(1) };
            Assert.True(cache.IsExpired);
            Assert.Equal(1, cache.Value);
            Assert.Equal(1, cache.Value);
            Assert.False(cache.IsExpired);
            var shortLived = new Counter { Lifetime = TimeSpan.FromMilliseconds(-1) };
            Assert.Equal(1, shortLived.Value);
            Assert.Equal(2, shortLived.Value);
            var loading = new Counter { Lifetime = TimeSpan.FromHours(1) };
            var expiredWhileLoading = false;
            loading.During = () => expiredWhileLoading = loading.IsExpired;
            Assert.Equal(1, loading.Value);
            Assert.True(expiredWhileLoading);
        }

        /// <summary>
        /// The constructor is protected and takes a DataRow. FromTable is expected to find and call
        /// it anyway.
        /// </summary>
        public class Row
        {
            public string Name;
            protected Row(DataRow row) { Name = (string)row["name"]; }
        }

        [Fact]
        public void ObjectsAndPagesComeFromTables()
        {
            var set = new DataSet();
            var rows = set.Tables.Add();
            rows.Columns.Add("name");
            rows.Rows.Add("a");
            rows.Rows.Add("b");
            Assert.Equal(new[] { "a", "b" }, Array.ConvertAll(BaseObjectUtility.FromTable<Row>(rows), r => r.Name));
            // string has no constructor taking a DataRow, so FromTable returns null.
            Assert.Null(BaseObjectUtility.FromTable<string>(rows));

            // With only the rows table, Count is the row count, 2. A second table holding a total
            // of 7 with page size 2 gives Count 7 and 4 pages (7/2 rounded up). An empty count
            // table falls back to the row count.
            var page = BaseObjectUtility.FromDataSet<Row>(set, 2);
            Assert.Equal(2, page.Count);
            var count = set.Tables.Add();
            count.Columns.Add("total", typeof(int));
            count.Rows.Add(7);
            page = BaseObjectUtility.FromDataSet<Row>(set, 2);
            Assert.Equal(7, page.Count);
            Assert.Equal(4, page.TotalPages);
            count.Rows.Clear();
            Assert.Equal(2, BaseObjectUtility.FromDataSet<Row>(set, 2).Count);
        }

        [Fact]
        public void AccessConnectionStringUsesUserOrDatabasePassword()
        {
            // With no provider, the ACE provider string appears and the path is quoted, so a space
            // in it is allowed. A user name adds User Id and Password. A password without a user
            // becomes the Jet database password.
            Assert.Equal("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=\"/d/a b.mdb\";Persist Security Info=True",
                new AccessDataLayer("/d/a b.mdb", null, null, null).ConnectionString);
            Assert.EndsWith(";User Id = admin;Password = pw", new AccessDataLayer("a.mdb", "admin", "pw", "P").ConnectionString);
            Assert.Equal("Provider=P;Data Source=\"a.mdb\";Persist Security Info=True;Jet OLEDB:Database Password=pw",
                new AccessDataLayer("a.mdb", null, "pw", "P").ConnectionString);
        }
    }
}
