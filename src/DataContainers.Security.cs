using System;
using System.Security.Principal;

namespace Encore.DataContainers.Security
{
	/// <summary>
	/// Which patients a user may see.
	/// </summary>
	public enum PatientAccessFilter
	{
		ByOffice,
		ByCompany
	}

	/// <summary>
	/// The identity of a signed-in user, set on Thread.CurrentPrincipal.
	/// </summary>
	public class EncoreIdentity : IIdentity
	{
		public string Name { get; set; }
		public string AuthenticationType { get; set; }
		public bool IsAuthenticated { get; set; }
		public int UserId { get; set; }
		public int CompanyId { get; set; }
		public int OfficeId { get; set; }
		public PatientAccessFilter PatientAccessFilter { get; set; }
		public DateTime LastMyDayAction { get; set; }
	}
}
