/*
 * Registers a trial license on the command line, or otherwise runs the settings form. A /Register
 * argument installs a license that expires after kTrialDays days when none exists, then copies the
 * stored "License" value into the matching Wow6432Node key.
 */
using System;

using System.Collections.Generic;




using System.Windows.Forms;

using Microsoft.Win32;

using WebSupergoo.TaskGarden;

namespace TGSettings {
  class Program {

    private const int kTrialDays = 30;

    /// <summary>
    /// Values missing from src are skipped, and the rest are written with the kind given in
    /// targets.
    /// </summary>
    static void CopyRegistryValues(RegistryKey src, RegistryKey dest, Dictionary<string, RegistryValueKind> targets) {

      foreach (KeyValuePair<string, RegistryValueKind> kv in targets) {

        Object val = src.GetValue(kv.Key);

        if (val != null) {

          dest.SetValue(kv.Key, val, kv.Value);

        }

      }

    }

    static void CloneRegistriesToWow6432Node() {

      using (RegistryKey wow = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node", true)) {

        // Returns when the machine has no Wow6432Node key or it cannot be opened.
        if (wow == null) return;

        using (RegistryKey orig = Registry.LocalMachine.OpenSubKey(Product.ProductRegistry.FullKeyName))

        using (RegistryKey clone = wow.CreateSubKey(Product.ProductRegistry.KeyName)) {

          // Nothing is copied unless both the source key and the created clone are available.
          if (clone == null || orig==null) return;

          Dictionary<string, RegistryValueKind> targets = new Dictionary<string, RegistryValueKind>();

          targets.Add("License", RegistryValueKind.String);

          CopyRegistryValues(orig, clone, targets);

        }

      }

    }

    [STAThread]

    static void Main(string[] args) {

      if (args.Length > 0) {

        foreach (string arg in args) {

          if (arg.Equals("/Register", StringComparison.OrdinalIgnoreCase)) {

            // An existing license ends the argument loop, so later arguments are not examined.
            if (Settings.License != null) break;

            Settings.InstallLicenseOnSystem(Product.LicenseManager.Instance.MakeTrialLicense(DateTime.Now.AddDays(kTrialDays)));

            CloneRegistriesToWow6432Node();

          }

        }
      } else {

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Form1());
      }

    }

  }

}
