using System;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  Provides information about the current Task Garden license file.
	/// </summary>
	[Serializable]
	public sealed class License
	{
		internal const int kStructureVersion = 1;
		private readonly string _orderRef, _licensee;
		private readonly LicenseType _type;
		/// <summary>
		/// Null means no expiry. Pool treats a null expiry as never expired, because comparing null
		/// with a date gives false.
		/// </summary>
		private readonly DateTime? _expiry;
		private string _description;

		/// <summary>
		/// Description is not set here. It stays null until it is assigned internally.
		/// </summary>
		internal License(string orderRef, string licensee, LicenseType type, DateTime? expiry)
		{
			_orderRef = orderRef;
			_type = type;
			_expiry = expiry;
			_licensee = licensee;
		}
		
		/// <summary>
		///  Gets the textual description of the license, for example "Evaluation" or 
		///  "Single Static Licence".
		/// </summary>
		public string Description
		{
			get { return _description; }
			internal set { _description = value; }
		}
		/// <summary>
		///  Gets the order reference of the license.
		/// </summary>
		public string OrderRef
		{
			get { return _orderRef; }
		}
		/// <summary>
		///  Gets the licensee of the license.
		/// </summary>
		public string Licensee
		{
			get { return _licensee; }
		}
		/// <summary>
		///  Gets the license type of the license file.
		/// </summary>
		public LicenseType Type
		{
			get { return _type; }
		}
		/// <summary>
		///  Gets the date and time after which the current license becomes invalid.
		///  If the license is not determined to be an evaluation version, this value
		///  will be null.
		/// </summary>
		public DateTime? Expiry
		{
			get { return _expiry; }
		}
	}
	
}
