/*
 * Wraps a GardeniaIdentity as an IPrincipal, answering role checks from the identity's Roles list.
 */
using System;
using System.Linq;
using System.Threading;
using System.Security.Principal;

namespace ZentaRia.Security
{
	public class GardeniaPrincipal : IPrincipal
	{
		private GardeniaIdentity _identity;

		#region Constructors
		public GardeniaPrincipal(GardeniaIdentity identity)
		{
			_identity = identity;
		}
		#endregion

		#region IPrincipal Members

		public IIdentity Identity
		{
			get { return _identity; }
		}
		#endregion

		#region Properties
		/// <summary>
		/// Reads the thread's principal, not this instance; null when it is another principal type.
		/// </summary>
		public GardeniaPrincipal LoggedPrincipal
		{
			get { return Thread.CurrentPrincipal as GardeniaPrincipal; }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Matching is exact and case-sensitive; a null Roles list yields false.
		/// </summary>
		public bool IsInRole(string role)
		{
			if (this._identity.Roles != null)
			{
				return this._identity.Roles.Contains(role);
			}
	
			return false;
		}
		#endregion
	}
}
