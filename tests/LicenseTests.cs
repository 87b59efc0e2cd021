/*
 * Checks licence enforcement: with no licence, or only an expired one on the machine, Instance and
 * Pool creation is refused; a trial key installs until its expiry; text that is not a key, and a
 * standard key signed with another RSA key, are rejected.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using WebSupergoo.TaskGarden;
using Xunit;

namespace Tests
{
	public class LicenseTests
	{
		static readonly Product.LicenseManager Manager = Product.LicenseManager.Instance;

		[Fact]
		public void WithoutLicense_InstanceAndPoolAreRefused()
		{
			// Isolated runs the body in a new AppDomain with the machine licence removed, so both
			// creations throw InvalidLicenseException.
			Assert.Equal("refused refused", Licensing.Isolated(MakeInstanceAndPool));
		}

		[Fact]
		public void TrialKey_InstallsUntilItExpires()
		{
			DateTime expiry = DateTime.Now.AddDays(3);
			Settings.InstallLicense(Manager.MakeTrialLicense(expiry));
			Assert.Equal(LicenseType.Trial, Settings.License.Type);
			// The stored expiry must equal the requested one exactly.
			Assert.Equal(expiry, Settings.License.Expiry);

			// An expired trial still reads as one, so that it can be named, but is not installed.
			string expired = Manager.MakeTrialLicense(DateTime.Now.AddSeconds(-1));
			Assert.Equal(LicenseType.Trial, Manager.ReadLicenseString(expired).Type);
			// Installing the expired trial throws and leaves the earlier trial in place, as the
			// unchanged expiry shows.
			Assert.Throws<InvalidLicenseException>(() => Settings.InstallLicense(expired));
			Assert.Equal(expiry, Settings.License.Expiry);
		}

		[Fact]
		public void ExpiredTrialOnTheMachine_InstanceAndPoolAreRefused()
		{
			Assert.Equal("refused refused", Licensing.Isolated(() =>
			{
				// A licence written to the machine is what the new AppDomain sees; expired by a
				// day, it is refused just as no licence is.
				Settings.InstallLicenseOnSystem(Manager.MakeTrialLicense(DateTime.Now.AddDays(-1)));
				return MakeInstanceAndPool();
			}));
		}

		/// <summary>
		/// Each creation is tried on its own, so a refusal of one does not hide the outcome of the
		/// other.
		/// </summary>
		static string MakeInstanceAndPool()
		{
			string result = "";
			try { Instance<ICalculator>.Create<Calculator>(); result += "made "; }
			catch (InvalidLicenseException) { result += "refused "; }
			try { Pool<ICalculator>.Create<Calculator>(1); result += "made"; }
			catch (InvalidLicenseException) { result += "refused"; }
			return result;
		}

		[Fact]
		public void TextThatIsNoKey_IsRefused()
		{
			string text = "Enter your license key here...";
			Assert.Null(Manager.ReadLicenseString(text));
			Assert.Throws<InvalidLicenseException>(() => Settings.InstallLicense(text));
		}

		[Fact]
		public void StandardKey_MustCarryTheProductsSignature()
		{
			// The fields are an int 1, the Standard type, two strings and an Int64 of 0, signed
			// with a freshly generated RSA key, so only the signature is wrong.
			var fields = new MemoryStream();
			var writer = new BinaryWriter(fields);
			writer.Write(1);
			writer.Write((int)LicenseType.Standard);
			writer.Write("order");
			writer.Write("licensee");
			writer.Write(0L);
			byte[] signed = fields.ToArray();
			using (RSA other = RSA.Create())
			{
				byte[] signature = other.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				writer.Write(signature.Length);
				writer.Write(signature);
			}
			string key = Convert.ToBase64String(fields.ToArray());

			// A wrong signature gives null, just as text that is not a key does, and installing it
			// throws.
			Assert.Null(Manager.ReadLicenseString(key));
			Assert.Throws<InvalidLicenseException>(() => Settings.InstallLicense(key));
		}
	}
}
