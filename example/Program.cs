/*
 * Drives a licensing control from the command line. A first pass over the arguments configures the
 * control before ActivateSecurity runs. A second pass then applies actions to the activated
 * control, and the status getters are printed last. Options that take a value read the next
 * argument through ++i, so a missing value throws IndexOutOfRangeException. Arguments neither pass
 * knows are skipped.
 */
using System;
using BrileRex;

namespace Example
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			CZenreVanControl control = new CZenreVanControl();
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--app": control.ApplicationCode = args[++i]; break;
					// --demo-days and --demo-uses both set DemoLength, and the one given last
					// decides DemoType; short.Parse throws on a non-numeric or out-of-range
					// length.
					case "--demo-days": control.DemoType = 0; control.DemoLength = short.Parse(args[++i]); break;
					case "--demo-uses": control.DemoType = 1; control.DemoLength = short.Parse(args[++i]); break;
					case "--server": control.InternetUnlockAddress = args[++i]; break;
					case "--no-dialogs": control.DefaultDialogs = false; break;
					case "--key": control.SetLicenseKey(args[++i]); break;
					case "--code": control.SetActivationCode(args[++i]); break;
				}
			}

			Console.WriteLine("ActivateSecurity: " + control.ActivateSecurity());
			// These options are applied only after ActivateSecurity has run, and --custom-data
			// takes the next argument as its value.
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--force": control.ForceActivation(); break;
					case "--invalidate": control.Invalidate(); break;
					case "--custom-data": control.CustomData = args[++i]; break;
				}
			}

			Console.WriteLine("GetLicenseStatus: " + control.GetLicenseStatus());
			Console.WriteLine("GetRemainingDemo: " + control.GetRemainingDemo());
			Console.WriteLine("GetUsageCount: " + control.GetUsageCount());
			Console.WriteLine("GetFirstUseDate: " + control.GetFirstUseDate());
			Console.WriteLine("GetExpiryDate: " + control.GetExpiryDate());
			Console.WriteLine("GetFeatureCode: " + control.GetFeatureCode());
			Console.WriteLine("GetLicenseKey: " + control.GetLicenseKey());
			// Passing true asks for the dashed form, which the tests expect to be four groups of
			// four characters.
			Console.WriteLine("GetFingerprint: " + control.GetFingerprint(true));
			Console.WriteLine("GetUsesSinceLastOnline: " + control.GetUsesSinceLastOnline());
			Console.WriteLine("CustomData: " + control.CustomData);
		}
	}
}
