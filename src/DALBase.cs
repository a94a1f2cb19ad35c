using System;
using System.Linq;
using System.Threading;

using Encore.Exception;
using Encore.DataContainers;
using Encore.DataContainers.Security;
using Encore.Utilities;

namespace Encore.SqlServer.Contract
{
	/// <summary>
	/// Base for data classes. Connections are shared per thread across all instances, so disposing
	/// an instance does not close them.
	/// </summary>
	public abstract class DALBase: IDisposable
	{
		#region Properties

		/// <summary>
		/// ThreadStatic gives each thread its own connection; a field initializer would only run on
		/// the first thread, so each getter creates the connection lazily.
		/// </summary>
		[ThreadStatic]
		private static ISqlDbConnection _dbEncore;
		[ThreadStatic]
		private static ISqlDbConnection _dbWarehouse;
		[ThreadStatic]
		private static ISqlDbConnection _dbEWS;
		[ThreadStatic]
		private static ISqlDbConnection _dbCache;
        [ThreadStatic]
        private static ISqlDbConnection _dbInternal;
        [ThreadStatic]
		private static ISqlDbConnection _dbModemManagement;

		/// <summary>
		/// Gets DB connection for the Encore DB.
		/// </summary>
		protected ISqlDbConnection DBEncore
		{
			
			get
			{
				// Not locked: each thread sees only its own field, so no other thread can race
				// this check.
				if(_dbEncore==null)
				{	
					_dbEncore=SqlFactory.GetObject<ISqlDbConnection>(ConnectionType.EncoreDatabase);
				}

				return _dbEncore ;
			}
		}

		/// <summary>
		/// Gets DB connection for the Warehouse DB.
		/// </summary>
		protected ISqlDbConnection DBWarehouse 
		{
			get 
			{
				if (_dbWarehouse == null)
				{
					_dbWarehouse = SqlFactory.GetObject<ISqlDbConnection>(ConnectionType.WarehouseDatabase); 
				}

				return _dbWarehouse;
			}
		}

		/// <summary>
		/// Gets DB connection for the EWS DB.
		/// </summary>
		protected ISqlDbConnection DBEWS 
		{
			get 
			{
				if (_dbEWS == null)
				{
					_dbEWS = SqlFactory.GetObject<ISqlDbConnection>(ConnectionType.EWSDatabase); 
				}

				return _dbEWS;
			}
		}

		/// <summary>
		/// Gets DB connection for the Cache DB.
		/// </summary>
		protected ISqlDbConnection DBCache 
		{
			get 
			{
				if (_dbCache == null)
				{
					_dbCache = SqlFactory.GetObject<ISqlDbConnection>(ConnectionType.CacheDatabase); 
				}

				return _dbCache;
			}
		}

        /// <summary>
        /// Gets DB connection for the Internal DB.
        /// </summary>
        protected ISqlDbConnection DBInternal
        {
            get
            {
                if (_dbInternal == null)
                {
                    _dbInternal = SqlFactory.GetObject<ISqlDbConnection>(ConnectionType.InternalDatabase);
                }

                return _dbInternal;
            }
        }
        
        /// <summary>
		/// Gets DB connection for the ModemManagement DB.
		/// </summary>
		protected ISqlDbConnection DBModemManagement 
		{
			get 
			{
				if (_dbModemManagement == null)
				{
					_dbModemManagement = SqlFactory.GetObject<ISqlDbConnection>(ConnectionType.ModemManagementDatabase); 
				}

				return _dbModemManagement;
			}
		}

		/// <summary>
		/// Username of the current user.
		/// </summary>
		protected String Username 
		{
			get 
			{
				string username = String.Empty;
				try 
				{
					// Any failure, such as no principal being set, falls back to an empty username
					// rather than throwing.
					username = Thread.CurrentPrincipal.Identity.Name;
				}
				catch {}
				return username;
			}
		}

		/// <summary>
		/// UserID of the current user.
		/// </summary>
		protected int UserID
		{
			get
			{
				int userID = 0;
				try 
				{
					// The cast throws when the identity is not an EncoreIdentity; the catch then
					// leaves 0, so callers must treat 0 as "no user".
					EncoreIdentity id = (EncoreIdentity)Thread.CurrentPrincipal.Identity;
					userID = id.UserId;
				}
				catch {}
				return userID;
			}
		}

		/// <summary>
		/// Gets the company id for the current user.
		/// </summary>
		protected int CompanyID
		{
			get 
			{
				int companyId = 0;
				try 
				{
					// Returns 0 when there is no EncoreIdentity on the thread.
					EncoreIdentity id = (EncoreIdentity)Thread.CurrentPrincipal.Identity;
					companyId = id.CompanyId;
				}
				catch {}

				return companyId;
			}
		}

		/// <summary>
		/// Gets the office id for the current user.
		/// </summary>
		protected int OfficeID
		{
			get 
			{
				int officeId = 0;
				try 
				{
					// Returns 0 when there is no EncoreIdentity on the thread.
					EncoreIdentity id = (EncoreIdentity)Thread.CurrentPrincipal.Identity;
					officeId = id.OfficeId;
				}
				catch {}

				return officeId;
			}
		}

		/// <summary>
		/// Gets the current user's patient access scope, falling back to ByOffice when there is no
		/// EncoreIdentity.
		/// </summary>
		protected PatientAccessFilter PatientAccessFilter
		{
			get 
			{
				PatientAccessFilter filter = PatientAccessFilter.ByOffice;
				try 
				{
					EncoreIdentity id = (EncoreIdentity)Thread.CurrentPrincipal.Identity;
					filter = id.PatientAccessFilter;
				}
				catch {}

				return filter;
			}
		}

		/// <summary>
		/// Gets the CultureCode for the current user.
		/// </summary>
		protected int CultureCode
		{
			get 
			{
				// Get the culture (CurrentCulture) from the thread.
				int cultureCode = Thread.CurrentThread.CurrentCulture.Parent.KeyboardLayoutId;
				// The SupportedLanguage values are compared directly with keyboard layout ids, so
				// each member's value must equal its layout id.
				int[] supportedCultureCodes = (int[]) Enum.GetValues(typeof(SupportedLanguage));

				// Check if the culture that the thread found (current culture) is a supported one: 
				if (!supportedCultureCodes.Contains(cultureCode))
				{
					// Otherwise default to en-US: 
					cultureCode = (int)SupportedLanguage.AmericanEnglish;
				}

				return cultureCode;
			}
		}

		/// <summary>
		/// Gets/sets the LastMyDayAction for the current user.
		/// </summary>
		protected DateTime LastMyDayAction
		{
			get 
			{
				DateTime lastMyDayAction = DateTime.MinValue;
				try 
				{
					// Returns DateTime.MinValue when no EncoreIdentity is set, which makes
					// GoToCache true.
					EncoreIdentity id = (EncoreIdentity)Thread.CurrentPrincipal.Identity;
					lastMyDayAction = id.LastMyDayAction;
				}
				catch {}

				return lastMyDayAction;
			}

			set
			{
				// Unlike the getter, this throws when the identity is not an EncoreIdentity.
				EncoreIdentity id = (EncoreIdentity)Thread.CurrentPrincipal.Identity;
				id.LastMyDayAction = value;
			}
		}

		/// <summary>
		/// Gets whether the cache is hit or not.
		/// </summary>
		protected bool GoToCache
		{
			get 
			{
				// Defaults to reading the cache, including when the config read or the identity
				// lookup fails.
				bool goToCache = true;

				try 
				{					
					// The offset is in seconds and defaults to 10. A recent action within this
					// window means the cache may not be synced yet, so callers should read the
					// live database.
					int cacheTimeOffset = Config.GetInt("DBCacheSyncTimeOffset", 10);

					// if LastMyDayAction = '12/12/2012 10:12:33 PM' and 
					//    DBCacheSyncTimeOffset = 10 seconds...
					// Current time is '12/12/2012 10:12:34 PM', go to DB...
					if (DateTime.UtcNow < LastMyDayAction.AddSeconds(cacheTimeOffset))
						goToCache = false;
				}
				catch {}

				return goToCache;
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Maps a connection type to this thread's lazily created connection; a type not in the
		/// switch throws DataAccessException.
		/// </summary>
		protected ISqlDbConnection GetDBConnection(ConnectionType connectionType)
		{
			switch(connectionType)
			{
				case ConnectionType.WarehouseDatabase:
					return DBWarehouse;
				case ConnectionType.EncoreDatabase:
					return DBEncore;
				case ConnectionType.ModemManagementDatabase:
					return DBModemManagement;
				case ConnectionType.EWSDatabase:
					return DBEWS;
				case ConnectionType.InternalDatabase:
					return DBInternal;
				case ConnectionType.CacheDatabase:
					return DBCache;
				default:
					throw new DataAccessException(string.Format("Invalid connection type specified: {0}", connectionType.ToString()));
			}
		}
		#endregion

		#region IDisposable Interface

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Empty because the shared per-thread connections must outlive any single instance;
		/// overrides free only their own resources.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}

		#endregion
	}
}
