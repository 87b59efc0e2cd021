using System;
using System.Threading;
using Microsoft.Win32;
using WebSupergoo.TaskGarden;
using Xunit;

// The tests share the process's licence and the machine's registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public interface ICalculator
	{
		int Square(int x);
		int Halve(int x, out int remainder);
		int Split(int x, out int half, out int remainder);
		int Fail(int x);
		int FailOnFirstCall();
		int SlowNumber();
	}

	/// <summary>Numbers itself as it is made and counts its disposals.</summary>
	public sealed class Calculator : ICalculator, IDisposable
	{
		public static int Made, Disposed, Calls;
		readonly int _number = Interlocked.Increment(ref Made);

		public int Square(int x) { return x * x; }
		public int Halve(int x, out int remainder) { remainder = x % 2; return x / 2; }
		public int Split(int x, out int half, out int remainder) { half = x / 2; remainder = x % 2; return x; }
		public int Fail(int x) { throw new InvalidOperationException(_number.ToString()); }
		public int FailOnFirstCall() { if (Interlocked.Increment(ref Calls) == 1) Fail(0); return _number; }
		public int SlowNumber() { Thread.Sleep(100); return _number; }
		public void Dispose() { Interlocked.Increment(ref Disposed); }
	}

	static class Licensing
	{
		/// <summary>A trial for this process only, made as /Register makes it.</summary>
		public static void InstallTrial()
		{
			Settings.InstallLicense(Product.LicenseManager.Instance.MakeTrialLicense(DateTime.Now.AddDays(30)));
		}

		/// <summary>
		/// Runs the body in a new AppDomain, where no licence has been installed in the process,
		/// with the machine's licence taken away; the registry is put back as it was afterwards.
		/// </summary>
		public static string Isolated(Func<string> body)
		{
			string saved = Product.ProductRegistry.LicenseString;
			string missing = FirstMissingKey();
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Product.ProductRegistry.FullKeyName, true))
				if (key != null) key.DeleteValue("License", false);
			AppDomain domain = AppDomain.CreateDomain("isolated", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				var runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
				return runner.Run(body);
			}
			finally
			{
				AppDomain.Unload(domain);
				if (missing != null)
					Registry.LocalMachine.DeleteSubKeyTree(missing, false);
				else if (saved != null)
					Settings.InstallLicenseOnSystem(saved);
				else
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Product.ProductRegistry.FullKeyName, true))
						key.DeleteValue("License", false);
			}
		}

		static string FirstMissingKey()
		{
			string path = null;
			foreach (string part in Product.ProductRegistry.FullKeyName.Split('\\'))
			{
				path = path == null ? part : path + "\\" + part;
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
					if (key == null) return path;
			}
			return null;
		}

		sealed class Runner : MarshalByRefObject
		{
			public string Run(Func<string> body) { return body(); }
		}
	}
}
