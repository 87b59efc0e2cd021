/*
 * Shows the installed TaskGarden license and lets the user install a new license key. On load the
 * form fills its labels from the current license, and a 200 ms timer, synchronised to the form,
 * keeps the version, license and licensee labels current. The Set Key button installs the typed
 * key in two stages and reports each outcome in a message box. Any exception that reaches a stage
 * is turned into a message box.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using WebSupergoo.TaskGarden;
using License = WebSupergoo.TaskGarden.License;
using System.Timers;
using System.Drawing.Drawing2D;

namespace TGSettings {
  public partial class Form1 : Form {

    public Form1() { InitializeComponent(); }

    protected override void Dispose(bool disposing) {

      if (disposing && (components != null)) {

        components.Dispose();

      }

      base.Dispose(disposing);

    }

    /// <summary>
    /// Overwrites the designer's "Error getting..." placeholder text, which stays only if neither
    /// branch runs and the timer never succeeds.
    /// </summary>
    private void Form1_Load(object sender, EventArgs e) {

      SelectAll();

      if (Settings.License == null) {
        license.Text = "No License";
        licensee.Text = "";
      } else if (Settings.License.Type == LicenseType.Trial) {
        // Shows the stored license string in the read-only box only for trial licenses, so it can
        // be copied.
        enckey.Text = Product.ProductRegistry.LicenseString;
      }

    }

    /// <summary>
    /// Tries the process-level install first and the system-wide install second, so a key that
    /// fails to parse is never written to the registry.
    /// </summary>
    private void setkey_Click(object sender, EventArgs e) {
      
      try {

        try {

          Settings.InstallLicense(lickey.Text);

        } catch (Exception) {

          // get license string
          // see if it's an unactivated license
          License notinstalled = Product.LicenseManager.Instance.ReadLicenseString(lickey.Text);

          // When the install fails, the text is parsed again only to pick the message: an expired
          // trial, a license that fails validation, or otherwise a generic retry prompt.
          if (notinstalled!=null && notinstalled.Type == LicenseType.Trial && notinstalled.Expiry < DateTime.Now) {
            MyInfo("Expired trial license");

          } else if (!Product.LicenseManager.Instance.Validate(notinstalled)) {

            // if it's not activated only force valid license keys, not random text
            MyInfo("Invalid license.");

          } else {

            MyInfo("Incorrect license key. Please try again.");

          }

          // Stops here so that a rejected key never reaches InstallLicenseOnSystem.
          return;

        }

        try {

          Settings.InstallLicenseOnSystem(lickey.Text);

        } catch (Exception ex) {
          string err = "Failed to properly set the license. Please make sure that the " +
                       " registry keys are writable." + Environment.NewLine + Environment.NewLine +
                       "Details: " + ex.Message;

          MyInfo(err);

          return;

        }


        // Both installs succeeded, so the description is read back from Settings and not from the
        // typed text.
        if (Settings.License == null) {

          // Just incase license is null
          MyInfo("Failed to register license: Unknown error");

        } else {
          MyInfo(LicenseDescription(Settings.License) + " installed successfully.");
        }
      } catch (Exception ex) {

        MyError("Unknown exception. " + ex.Message);

      }
    }

    /// <summary>
    /// An empty description falls back to the type name, so a Standard license with no description
    /// gives "Standard License installed successfully."
    /// </summary>
    static string LicenseDescription(License l) {
      if (!string.IsNullOrEmpty(l.Description)) {
        return l.Description;
      } else {
        return LicenseTypeToText(l.Type);
      }
    }

    static string LicenseTypeToText(LicenseType t) {

      switch (t) {

        case LicenseType.Trial:

          return "Trial License";

        case LicenseType.Standard:

          return "Standard License";

        // Any other license type gives an empty string.
        default:

          return "";

      }

    }

    /// <summary>
    /// Any exception in a tick is swallowed, so the labels keep their last text and the next tick
    /// tries again.
    /// </summary>
    private void timer1_Elapsed(object sender, ElapsedEventArgs e) {

      try {

        vers.Text = "TaskGarden Version " + typeof(Settings).Assembly.GetName().Version.ToString();

        if (Settings.License == null) return;

        switch (Settings.License.Type) {

          case LicenseType.Trial:

            DateTime exp = (DateTime)Settings.License.Expiry;

            TimeSpan dif = exp - DateTime.Now;

            // No zero padding, so 2 days, 3 h, 4 min and 5 s remaining shows as "Trial License - 2
            // days 3:4:5 Left".
            license.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Trial License - {0} days {1}:{2}:{3} Left",
                dif.Days, dif.Hours, dif.Minutes, dif.Seconds);

            licensee.Text = "";

            break;

          case LicenseType.Standard:

            license.Text = LicenseDescription(Settings.License);

            licensee.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1})",
                             Settings.License.Licensee, Settings.License.OrderRef);

            // Clears the trial key box once a standard license is present.
            enckey.Text = "";

            break;

        }

      } catch {

      }

    }

    /// <summary>
    /// Preselects the placeholder text so that typing replaces it.
    /// </summary>
    private void SelectAll() {
      try {

        lickey.SelectAll();

      } catch {

        // caters for multi-line textboxes and those not yet visible.

      }
    }

    private void MyError(string err) {

      MessageBox.Show(err, "TaskGarden Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

    }

    private void MyInfo(string message) {
      
      MessageBox.Show(message, "TaskGarden Note", MessageBoxButtons.OK, MessageBoxIcon.Information);

    }

    private void license_Click(object sender, EventArgs e)
    {

    }

  }

}
