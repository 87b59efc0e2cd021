/*
 * Drives the settings program in-process, running its entry point with command-line switches and
 * showing its main window, all inside Isolated so that changes to the machine licence are undone
 * afterwards.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WebSupergoo.TaskGarden;
using Xunit;

namespace Tests
{
	public class TGSettingsTests
	{
		/// <summary>
		/// The assembly holding Form1 is run through ExecuteAssembly as the program itself.
		/// </summary>
		static readonly string Program = typeof(TGSettings.Form1).Assembly.Location;

		[Fact]
		public void Register_InstallsATrialOnceAndOtherArgumentsNothing()
		{
			// /Other leaves no licence; the first /Register installs a trial with more than 29.9
			// days left; the second keeps the same key, so the joined result is
			// nothing|Trial|True|True.
			string result = Licensing.Isolated(() =>
			{
				AppDomain.CurrentDomain.ExecuteAssembly(Program, new[] { "/Other" });
				string other = Product.ProductRegistry.LicenseString ?? "nothing";
				AppDomain.CurrentDomain.ExecuteAssembly(Program, new[] { "/Register" });
				string key = Product.ProductRegistry.LicenseString;
				License license = Settings.License;
				AppDomain.CurrentDomain.ExecuteAssembly(Program, new[] { "/Register" });
				return string.Join("|", other, license.Type, (license.Expiry.Value - DateTime.Now).TotalDays > 29.9,
					key == Product.ProductRegistry.LicenseString);
			});
			Assert.Equal("nothing|Trial|True|True", result);
		}

		[Fact]
		public void Window_ShowsTheVersionAndTheLicence()
		{
			string result = Licensing.Isolated(() =>
			{
				string none = ShowAndRead();
				// The expiry is set two days and 30 seconds ahead; by the time the timer updates
				// the label a few seconds have passed, so the regex allows 20 to 39 seconds.
				Settings.InstallLicenseOnSystem(Product.LicenseManager.Instance.MakeTrialLicense(DateTime.Now.AddDays(2).AddSeconds(30)));
				return none + "\n" + ShowAndRead() + "\n" + Product.ProductRegistry.LicenseString;
			});
			string[] lines = result.Split('\n');
			string version = "TaskGarden Version " + typeof(Settings).Assembly.GetName().Version;
			Assert.Equal(version + "|No License|Trial license key...", lines[0]);
			Assert.Matches("^" + version + @"\|Trial License - 2 days 0:0:[23]\d Left\|", lines[1]);
			// The key field's text ends the second line and must equal what the registry holds.
			Assert.EndsWith("|" + lines[2], lines[1]);
		}

		/// <summary>Shows the window, lets its timer tick, and reads the version, licence and key.</summary>
		static string ShowAndRead()
		{
			using (var form = new TGSettings.Form1())
			{
				form.Show();
				// Ten rounds of DoEvents with 50 ms sleeps, about half a second, let the form load
				// and its timer tick before the controls are read.
				for (int i = 0; i < 10; i++)
				{
					Application.DoEvents();
					Thread.Sleep(50);
				}
				return string.Join("|", new[] { "vers", "license", "enckey" }.Select(name => form.Controls.Find(name, true)[0].Text));
			}
		}
	}
}
