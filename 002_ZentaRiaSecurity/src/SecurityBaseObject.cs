using System;
using ZentaRia.Data;
using ZentaRia.Data.DataIntegration;
using ZentaRia.Data.MsSql;

namespace ZentaRia.Security
{
    /// <summary>
    /// Represents the base class all bussiness objects in ZentaRia.Security must implement.
    /// </summary>
	public abstract class SecurityBaseObject : BaseIntegrationObject
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of <see cref="SecurityBaseObject"/>.
		/// </summary>
		protected SecurityBaseObject()
			: base()
		{

		}

		/// <summary>
		/// Initializes a new instance of <see cref="SecurityBaseObject"/>.
		/// </summary>
		protected SecurityBaseObject(Guid id)
			: base(id)
		{

		}

		/// <summary>
		/// Initializes a new instance of <see cref="SecurityBaseObject"/>.
		/// </summary>
		protected SecurityBaseObject(int id)
			: base(id)
		{

		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets the object's creation date.
		/// </summary>
		[IntegrationProperty]
		public DateTime? Created { get; protected set; }

		/// <summary>
		/// Gets the last update date of the object.
		/// </summary>
		[IntegrationProperty]
		public DateTime? Modified { get; protected set; }
		#endregion

		#region PrivateProperties
		/// <summary>
		/// Creates a new SqlDataLayer on every access; nothing is cached or shared between calls.
		/// </summary>
		protected static SqlDataLayer StaticDataSource { get { return new SqlDataLayer(); } }
		#endregion

		#region Override Methods
		protected override DataLayerBase DataSource
		{
			get
			{
				// Instance queries go through the same factory, so every read of DataSource also
				// gets a fresh layer.
				return StaticDataSource;
			}
		}
		#endregion
	}
}
