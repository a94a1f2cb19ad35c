/*
 * Data exposes DALBase's protected members so the tests can check how DALBase derives the current
 * user, culture code, cache decision and connections. These come from the thread's principal, the
 * current culture and the time of the last action.
 */
using System;
using System.Globalization;
using System.Security.Principal;
using System.Threading;
using Encore.DataContainers;
using Encore.DataContainers.Security;
using Encore.Exception;
using Encore.SqlServer.Contract;
using Xunit;

namespace Encore.Tests
{
	public class Data : DALBase
	{
		public object[] User => new object[] { Username, UserID, CompanyID, OfficeID, PatientAccessFilter };
		public int Culture => CultureCode;
		public ISqlDbConnection Db(ConnectionType type) => GetDBConnection(type);

		public bool CacheAfter(DateTime lastMyDayAction)
		{
			LastMyDayAction = lastMyDayAction;
			return GoToCache;
		}
	}

	public class DALBaseTests
	{
		[Fact]
		public void CurrentUserComesFromTheEncoreIdentityElseFallsBack()
		{
			Thread.CurrentPrincipal = new GenericPrincipal(new EncoreIdentity { Name = "ann", UserId = 7, CompanyId = 3, OfficeId = 5, PatientAccessFilter = PatientAccessFilter.ByCompany }, null);
			Assert.Equal(new object[] { "ann", 7, 3, 5, PatientAccessFilter.ByCompany }, new Data().User);
			Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(""), null);
			// An identity that is not an EncoreIdentity yields its own empty name, zero ids and
			// the default ByOffice filter.
			Assert.Equal(new object[] { "", 0, 0, 0, PatientAccessFilter.ByOffice }, new Data().User);
		}

		[Fact]
		public void UnsupportedCultureGivesAmericanEnglish()
		{
			CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
			Assert.Equal((int)SupportedLanguage.AmericanEnglish, new Data().Culture);
		}

		[Fact]
		public void CacheIsSkippedWithinTheSyncOffsetOfTheLastAction()
		{
			Thread.CurrentPrincipal = new GenericPrincipal(new EncoreIdentity(), null);
			// 15 seconds after the last action GoToCache is false, and 25 seconds after it is
			// true, so the sync offset lies between those two.
			Assert.False(new Data().CacheAfter(DateTime.UtcNow.AddSeconds(-15)));
			Assert.True(new Data().CacheAfter(DateTime.UtcNow.AddSeconds(-25)));
		}

		[Fact]
		public void UnknownConnectionTypeThrows()
		{
			// 99 matches no ConnectionType value, so GetDBConnection throws DataAccessException.
			Assert.Throws<DataAccessException>(() => new Data().Db((ConnectionType)99));
		}
	}
}
