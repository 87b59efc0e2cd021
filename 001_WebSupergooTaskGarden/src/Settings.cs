using System;
using Microsoft.Win32;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  The license under which Instances and Pools are made.
	/// </summary>
	public static class Settings
	{
		private static License sLicense;

		/// <summary>
		///  The license installed in this process, else the one installed on this machine, else
		///  null. An expired trial is still returned, so that its countdown can be shown.
		/// </summary>
		public static License License
		{
			get
			{
				if(sLicense != null)
					return sLicense;
				string key = Product.ProductRegistry.LicenseString;
				if(key == null)
					return null;
				License license = Product.LicenseManager.Instance.ReadLicenseString(key);
				return Product.LicenseManager.Instance.Validate(license) ? license : null;
			}
		}
		/// <summary>
		///  Makes the key this process's license.
		/// </summary>
		/// <exception cref="InvalidLicenseException">The key is unreadable, invalid or an expired trial.</exception>
		public static void InstallLicense(string key)
		{
			License license = Product.LicenseManager.Instance.ReadLicenseString(key);
			if(!Product.LicenseManager.Instance.Validate(license)
				|| (license.Type == LicenseType.Trial && license.Expiry < DateTime.Now))
				throw new InvalidLicenseException();
			sLicense = license;
		}
		/// <summary>
		///  Installs the key on this machine, as the License value of the product's registry key.
		/// </summary>
		public static void InstallLicenseOnSystem(string key)
		{
			using(RegistryKey productKey = Registry.LocalMachine.CreateSubKey(Product.ProductRegistry.FullKeyName))
				productKey.SetValue("License", key, RegistryValueKind.String);
		}
	}
}
