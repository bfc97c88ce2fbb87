using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using ZentaRia.Security.Cryptography;
using ZentaRia.Data.ContentObjects;
using ZentaRia.Data.DataIntegration;
using ZentaRia.Data.DataIntegration.Converters;
using ZentaRia.Data;
using System.Text;
using System.Security.Principal;

namespace ZentaRia.Security
{
    /// <summary>
    /// Users are read and written through the sec_users procedures; the members mapped to "data"
    /// hold the IContentObject file details.
    /// </summary>
    [IntegrationObject(GetOneProcedure = "sec_users_GetOne", SaveProcedure = "sec_users_Save")]
    public class GardeniaIdentity : SecurityBaseObject, IIdentity, IContentObject
    {
        #region Constructors

        /// <summary>
        /// Gets a new instance of <see cref="GardeniaIdentity"/>.
        /// </summary>
        public GardeniaIdentity()
        {
        }

        /// <summary>
        /// Gets a new instance of <see cref="GardeniaIdentity"/> and load it with the specified values.
        /// </summary>
        /// <param name="email">Email of user</param>
        /// <param name="password">Password of user</param>
        public GardeniaIdentity(string email, string password)
            : this(email, GenerateNickname(email), password)
        {
        }

        /// <summary>
        /// Gets a new instance of <see cref="GardeniaIdentity"/> and load it with the specified values.
        /// </summary>
        /// <param name="email">Email address.</param>
        /// <param name="name">Name.</param>
        /// <param name="password">Password.</param>
        public GardeniaIdentity(string email, string name, string password)
        {
            // No database access here beyond the nickname check done by the two-argument overload.
            Email = email;
            Name = name;
            Password = password;
        }

        /// <summary>
        /// Gets an existing instance of <see cref="GardeniaIdentity"/> from the database by specifing id and load it with the specified values.
        /// </summary>
        /// <param name="userGuid">Id of user.</param>
        public GardeniaIdentity(Guid userGuid)
            : base(userGuid)
        {
        }

        /// <summary>
        /// Gets an existing instance of <see cref="GardeniaIdentity"/> from the database by specifing nickname and load it with the specified values.
        /// </summary>
        /// <param name="name">User's nickname or email</param>
        public GardeniaIdentity(string name)
        {
            // Any input containing '@' is taken as an email; the other lookup argument is sent as
            // an empty string. A null name throws here before any query.
            bool isEmail = name.Contains("@");

            string nickname = isEmail ? "" : name;
            string email = isEmail ? name : "";

            var row = DataSource.GetRow("sec_users_GetByName", new object[] { email, nickname });

            Reload(row);
        }
        #endregion

        #region Static properties

        public static GardeniaIdentity LoggedIdentity
        {
            // Null when the current thread's identity is not a GardeniaIdentity.
            get { return System.Threading.Thread.CurrentPrincipal.Identity as GardeniaIdentity; }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the status of user's account.
        /// </summary>
        [IntegrationProperty(FieldName = "accountStatus")]
        public AccountStatus AccountStatus{ get; set; }

        /// <summary>
        /// Gets or sets the user's addresses.
        /// </summary>
        [IntegrationProperty]
        public string Addresses { get; set; }

        /// <summary>
        /// Constant for every instance.
        /// </summary>
        public string AuthenticationType
        {
            get { return "ZentaRiaAuthentication"; }
        }

        /// <summary>
        /// Gets or sets the user's birthdate.
        /// </summary>
        [IntegrationProperty]
        public DateTime? Birthdate { get; set; }

        public bool ContentChanged { get; set; }

        /// <summary>
        /// All DictionaryProperty members here name the same "data" field.
        /// </summary>
        [DictionaryProperty(FieldName = "data", Converter = typeof(EncodingConverter))]
        public Encoding ContentEncoding { get; set; }

        [DictionaryProperty(FieldName = "data")]
        public long? ContentLength { get; set; }

        [DictionaryProperty(FieldName = "data")]
        public string ContentType { get; set; }

        /// <summary>
        /// Gets or sets the user's email.
        /// </summary>
        [IntegrationProperty]
        public string Email { get; set; }

        /// <summary>
        /// Gets the password encrypted.
        /// </summary>
        [IntegrationProperty(FieldName="encPwd")]
        public byte[] EncPwd { get; set; }

        [DictionaryProperty(FieldName = "data")]
        public Guid? FileId { get; set; }

        [DictionaryProperty(FieldName = "data")]
        public string Filename { get; set; }

        /// <summary>
        /// Gets or sets the user's name.
        /// </summary>
        [IntegrationProperty(FieldName = "firstname")]
        public string FirstName { get; set; }

        /// <summary>
        /// Gets or sets the user's gender.
        /// </summary>
        [IntegrationProperty]
        public Gender? Gender { get; set; }

        /// <summary>
        /// Always true for any instance, including ones built with the public constructors rather
        /// than returned by Validate.
        /// </summary>
        public bool IsAuthenticated
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets the user's default language.
        /// </summary>
        [IntegrationProperty]
        public string Language { get; set; }

        public Guid? LastFileId { get; set; }

        /// <summary>
        /// Gets or sets the user's lastname.
        /// </summary>
        [IntegrationProperty(FieldName = "lastname")]
        public string LastName { get; set; }

        /// <summary>
        /// Gets or sets user's geographic location.
        /// </summary>
        [IntegrationProperty]
        public string Location { get; set; }

        /// <summary>
        /// Get or sets the user's unique name.
        /// </summary>
        [IntegrationProperty(FieldName = "nickname")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the user's password.
        /// </summary>
        [IntegrationProperty(Mode=StoreMode.None)]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the user's contact phone numbers.
        /// </summary>
        [IntegrationProperty]
        public string Phones { get; set; }

        /// <summary>
        /// Gets or sets the collecion of user's role. 
        /// </summary>
        /// <example> 
        /// 	<code title="Adding user's roles" description="This sample adds several roles to a user." lang="cs">
        /// 		using (GardeniaIdentity user = new GardeniaIdentity(email, name, password))
        /// 		{
        /// 			user.Roles.Add("Admin");
        /// 			user.Roles.Add("Subscriber");
        /// 			user.Roles.Add("ContentManager");
        /// 
        ///        		user.Save();
        /// 		}
        /// 	</code>
        /// </example>
        [IntegrationProperty(Converter = typeof(StringListConverter))]
        public List<string> Roles { get; set; }

        /// <summary>
        /// Gets or sets the user's timezone.
        /// </summary>
        [IntegrationProperty]
        public string Timezone { get; set; }

        /// <summary>
        /// Gets or sets the unique user identifier in a Guid format.
        /// </summary>
        [IntegrationProperty]
        public Guid? UserGuid { get; set; }

        /// <summary>
        /// Gets or sets user's zip code.
        /// </summary>
        [IntegrationProperty]
        public string Zipcode { get; set; }

        #endregion

        #region Static Methods

        /// <summary>
        /// Verifies if there is another user with the specified email.
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool ExistsEmail(string email)
        {
            // Value throws if the procedure returns no result.
            return StaticDataSource.GetBool("sec_users_ExistsEmail", email).Value;
        }

        /// <summary>
        /// Verifies if there is another account with the specified nickname.
        /// </summary>
        /// <param name="nickname"></param>
        /// <returns></returns>
        public static bool ExistsNickname(string nickname)
        {
            // Value throws if the procedure returns no result.
            return StaticDataSource.GetBool("sec_users_ExistsNickname", nickname).Value;
        }

        /// <summary>
        /// Gets objects with its values from the database.
        /// </summary>
        /// <param name="criteria"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public static ObjectPager<GardeniaIdentity> Find(string criteria, int pageNumber, int pageSize)
        {
            // Same query with null passed as the role.
            return Find(criteria, null, pageNumber, pageSize);
        }

		/// <summary>
		/// Gets objects with its values from the database.
		/// </summary>
		/// <param name="criteria"></param>
        /// <param name="rol"></param>
		/// <param name="pageNumber"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
        public static ObjectPager<GardeniaIdentity> Find(string criteria, string rol, int pageNumber, int pageSize)
		{
            return Find<GardeniaIdentity>(criteria, rol, pageNumber, pageSize);
		}

        /// <summary>
        /// Buscas por medio del nombre de usuario y desencripta su password por medio del password suministrado
        /// </summary>
        /// <param name="name">Username del que se desea cargar su password.</param>
        /// <param name="password">Password con el que se desencriptar la contraseña.</param>
        /// <returns>Usuario validado si el usuario existe y la llave es correcta. De lo contrario retorna null.</returns>   
        public static T Validate<T>(string name, string password) where T : GardeniaIdentity
        {
            // A name with no matching user is detected below by UserGuid staying null.
            GardeniaIdentity signedUser = new GardeniaIdentity(name);

            if (signedUser.UserGuid == null)
                return null;


            // An account without a password can't be logged into with one: whoever asked first
            // would otherwise claim it.
            if (signedUser.EncPwd.Length == 0)
            {
                return null;
            }
            else
            {
                try
                {
                    // EncPwd holds the UTF-8 email encrypted with the password (see Save); a login
                    // passes when decryption completes and yields a non-empty string.
                    byte[] decryptedBytes = Encryption.Decrypt(signedUser.EncPwd, password);
                    string decryptedEmail = Encoding.UTF8.GetString(decryptedBytes);

                    if (String.IsNullOrEmpty(decryptedEmail))
                        return null;
                }
                catch
                {
                    // Any exception during decryption, such as one from a wrong password, rejects
                    // the login instead of propagating.
                    return null;
                }
            }

            // The validated user is reloaded as T; a Guid constructor, public or not, is
            // preferred.
            Type type = typeof(T);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var constructor = type.GetConstructor(flags, null, new[] { typeof(Guid) }, null);

            if (constructor == null)
            {
                // Fallback: a parameterless constructor followed by Reload with the user's id.
                constructor = type.GetConstructor(flags, null, new Type[0], null);

                // A T with neither constructor cannot be built, so validation returns null.
                if (constructor == null)
                    return null;

                T newObject = constructor.Invoke(new Object[0]) as T;
                newObject.Reload(signedUser.UserGuid.Value);
                return newObject;
            }
            else
            {
                return constructor.Invoke(new object[] { signedUser.UserGuid.Value }) as T;
            }
        }

        public static GardeniaIdentity Validate(string name, string password)
        {
            return Validate<GardeniaIdentity>(name, password);
        }
        #endregion

        #region Methods
        public override bool Save()
        {
            if (this.Password != null)
            {
                // Only runs when Password is set; changing Email alone keeps the EncPwd built from
                // the old email. A null Email throws in GetBytes.
                this.EncPwd = Encryption.Encrypt(Encoding.UTF8.GetBytes(this.Email), this.Password);
            }

            return base.Save();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Gets objects with its values from the database.
        /// </summary>
        /// <param name="criteria"></param>
        /// <param name="rol"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        protected static ObjectPager<T> Find<T>(string criteria, string rol, int pageNumber, int pageSize) where T : GardeniaIdentity
        {
            // Value throws if GetBaseOneIndex returns null for these arguments.
            int? baseOneIndex = GetBaseOneIndex(pageNumber, pageSize);

            var sqlParams = new object[] { criteria, rol, baseOneIndex.Value, pageSize };

            DataSet dataset = StaticDataSource.GetDataSet("sec_users_List", sqlParams);

            // pageSize is passed again so the pager can split the result set.
            return FromDataSet<T>(dataset, pageSize);
        }

        /// <summary>
        /// Uses the part before the first '@' and appends 1, 2, ... until unused; for local part
        /// "ana" it tries "ana", "ana1", "ana2". Each attempt is a database query.
        /// </summary>
        private static string GenerateNickname(string email)
        {
            string nickname = email.Split('@')[0];

            string initialName = nickname;
            int suffix = 0;

            while (ExistsNickname(nickname))
            {
                suffix++;
                nickname = initialName + suffix.ToString();
            }

            return nickname;
        }
        #endregion
    }
}
