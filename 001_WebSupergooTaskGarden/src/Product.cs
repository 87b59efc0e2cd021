using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  Where the product keeps its license, and how license keys are read and made.
	/// </summary>
	public static class Product
	{
		/// <summary>
		///  The product's key in the registry, below HKEY_LOCAL_MACHINE.
		/// </summary>
		public static class ProductRegistry
		{
			/// <summary>
			///  The key below SOFTWARE, named after the product's namespace.
			/// </summary>
			public static string KeyName
			{
				get { return typeof(Product).Namespace.Replace('.', '\\'); }
			}
			public static string FullKeyName
			{
				get { return "SOFTWARE\\" + KeyName; }
			}
			/// <summary>
			///  The key installed on this machine, or null when there is none.
			/// </summary>
			public static string LicenseString
			{
				get
				{
					using(RegistryKey key = Registry.LocalMachine.OpenSubKey(FullKeyName))
						return key == null ? null : key.GetValue("License") as string;
				}
			}
		}

		/// <summary>
		///  A license key is the Base64 of the license's fields, the structure version first. A
		///  Standard key also carries an RSA signature of those fields, which must verify with the
		///  public key below; its private half is not part of the product.
		/// </summary>
		public sealed class LicenseManager
		{
			private const string kPublicModulus = "s8yY9a0VnXXTQE7nQ9H9VvhTd2LdJ1LmTf35E8NCUSYD1feKIf04eR50+5PKJw1JjEL3oK6EF/R689J9VVzfmiDaodyDHEkUkYAcsiw/2C6DqSp9EmPqunDOBW+py+hHcsllJNBAExrnWlCfil2nruPUxY3OAj9Hk/JYgO0VfMF4dIyPXDqB5EM44z2JnSPyfqTif49bXRpv8zQ7AZLPOf7IJY3hWHkAZKuK8bWPigKt3TKwKBUeSWyud0xxXNnfY+ZmmzRT+vzWoOlNUy5hH/+j/XkGWHMGdl03e4mk6/vKc8BQ71uT3yMp9IXAvnUq32DH225y9/pmC5YgRXUWFQ==";
			private const string kPublicExponent = "AQAB";
			private static readonly LicenseManager sInstance = new LicenseManager();

			private LicenseManager()
			{
			}
			public static LicenseManager Instance
			{
				get { return sInstance; }
			}
			/// <summary>
			///  Makes a trial license key that expires at the given time.
			/// </summary>
			internal string MakeTrialLicense(DateTime expiry)
			{
				return Convert.ToBase64String(WriteFields(new License(string.Empty, string.Empty, LicenseType.Trial, expiry)));
			}
			/// <summary>
			///  Returns the license a key holds, or null for text that is no key, including a
			///  Standard key whose signature does not verify.
			/// </summary>
			public License ReadLicenseString(string text)
			{
				try
				{
					byte[] key = Convert.FromBase64String(text);
					using(BinaryReader reader = new BinaryReader(new MemoryStream(key)))
					{
						if(reader.ReadInt32() != License.kStructureVersion)
							return null;
						LicenseType type = (LicenseType) reader.ReadInt32();
						string orderRef = reader.ReadString();
						string licensee = reader.ReadString();
						long expiry = reader.ReadInt64();
						int fieldsLength = (int) reader.BaseStream.Position;
						if(type == LicenseType.Standard && !VerifySignature(key, fieldsLength, reader.ReadBytes(reader.ReadInt32())))
							return null;
						return new License(orderRef, licensee, type,
							expiry == 0 ? (DateTime?) null : new DateTime(expiry, DateTimeKind.Utc).ToLocalTime());
					}
				}
				catch(Exception)
				{
					return null;
				}
			}
			/// <summary>
			///  False for null, and for a license whose fields do not make a valid license: a trial
			///  has an expiry, a Standard license has a licensee and no expiry.
			/// </summary>
			public bool Validate(License license)
			{
				if(license == null)
					return false;
				switch(license.Type)
				{
					case LicenseType.Trial:
						return license.Expiry.HasValue;
					case LicenseType.Standard:
						return !license.Expiry.HasValue && !string.IsNullOrEmpty(license.Licensee);
					default:
						return false;
				}
			}
			private static byte[] WriteFields(License license)
			{
				using(MemoryStream stream = new MemoryStream())
				using(BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write(License.kStructureVersion);
					writer.Write((int) license.Type);
					writer.Write(license.OrderRef);
					writer.Write(license.Licensee);
					writer.Write(license.Expiry.HasValue ? license.Expiry.Value.ToUniversalTime().Ticks : 0L);
					writer.Flush();
					return stream.ToArray();
				}
			}
			private static bool VerifySignature(byte[] key, int fieldsLength, byte[] signature)
			{
				using(RSA rsa = RSA.Create())
				{
					RSAParameters parameters = new RSAParameters();
					parameters.Modulus = Convert.FromBase64String(kPublicModulus);
					parameters.Exponent = Convert.FromBase64String(kPublicExponent);
					rsa.ImportParameters(parameters);
					return rsa.VerifyData(key, 0, fieldsLength, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			}
		}
	}
}
