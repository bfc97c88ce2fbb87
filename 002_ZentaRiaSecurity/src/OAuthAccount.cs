using System;
using ZentaRia.Data.DataIntegration;

namespace ZentaRia.Security
{
    /// <summary>
    /// Links an account at an external provider (Provider plus UserId) to a user through UserGuid.
    /// </summary>
    [IntegrationObject(GetOneProcedure = "sec_accounts_GetOne", SaveProcedure = "sec_accounts_Save", DeleteProcedure = "sec_accounts_Delete")]
    public class OAuthAccount : SecurityBaseObject
    {
        #region Constructors

        /// <summary>
        /// Gets a new instance of <see cref="OAuthAccount"/>.
        /// </summary>
        public OAuthAccount()
        {
        }

        /// <summary>
        /// Gets a new instance of <see cref="OAuthAccount"/>.
        /// </summary>
        /// <param name="accountId"></param>
        public OAuthAccount(int accountId) : base(accountId)
        {
        }

        /// <summary>
        /// Looks up by provider and external id. When no row exists the instance carries only those
        /// two values, with AccountId null and UserGuid Guid.Empty until the caller sets it.
        /// </summary>
        public OAuthAccount(string provider, string userId)
        {
            var row = DataSource.GetRow("sec_accounts_GetByProvider", new object[] { provider, userId });

            if (row == null)
            {
                this.Provider = provider;
                this.UserId = userId;
            }
            else
            {
                // An existing row replaces all values, including UserGuid.
                this.Reload(row);
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets account's id.
        /// </summary>
        [IntegrationProperty]
        public int? AccountId { get; set; }

        /// <summary>
        /// Gets or sets the provider name of the external account.
        /// </summary>
        [IntegrationProperty]
        public string Provider { get; set; }

        /// <summary>
        /// Gets or sets the globally unique user id of the account associated.
        /// </summary>
        [IntegrationProperty]
        public Guid UserGuid { get; set; }

        /// <summary>
        /// Gets or sets the account's id in the external provider.
        /// </summary>
        [IntegrationProperty]
        public string UserId { get; set; }
        #endregion
    }
}
