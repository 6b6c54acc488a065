using System;
using System.IO;
using BrileRex;
using Xunit;

// CLog keeps one static log file name, so no two tests may start a control at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
	// Each test gets its own application code, so its own data files, and removes them after.
	public abstract class ControlTest : IDisposable
	{
		protected readonly string sAppCode = "T" + Guid.NewGuid().ToString("N").Substring(0, 11).ToUpper();

		protected string CounterFile
		{
			get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/" + sAppCode + ".txt"; }
		}

		protected CZenreVanControl NewControl(short iDemoType = 0, short iDemoLength = 0)
		{
			CZenreVanControl control = new CZenreVanControl();
			control.ApplicationCode = sAppCode;
			control.DemoType = iDemoType;
			control.DemoLength = iDemoLength;
			control.DefaultDialogs = false;
			return control;
		}

		public void Dispose()
		{
			File.Delete(sAppCode + ".db");
			File.Delete(sAppCode + ".log");
			File.Delete(CounterFile);
		}
	}
}
