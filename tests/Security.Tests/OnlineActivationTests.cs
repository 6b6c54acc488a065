/*
 * Tests how answers from an activation server become error codes and licence state, plus one full
 * online activation against the local refusing server. CheckError maps an "Error:" answer to a
 * code and rewrites the answer into a message. CheckErrors on a CLicense then sets the status that
 * a control with the same application code reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BrileRex;
using Xunit;

namespace Security.Tests
{
	public class OnlineActivationTests : ControlTest
	{
		[Theory]
		[InlineData("Error: License key does not exist", 400, "No such user or user has been deleted")]
		[InlineData("Error: License has expired", 300, "License has expired")]
		[InlineData("Error: License revoked", 200, "Not a valid license or it has been revoked")]
		[InlineData("Error: Invalid license", 200, "Not a valid license or it has been revoked")]
		[InlineData("Error: License already used", 200, "Not a valid license or it has been revoked")]
		[InlineData("Error: Server busy", 100, "Error: Server busy")]
		public void CheckError_MapsTheServersAnswer(string sAnswer, int iCode, string sMessage)
		{
			// sAnswer is passed by ref, so the next assertion checks the rewritten text, e.g.
			// "Error: License key does not exist" gives 400 and "No such user or user has been
			// deleted", while "Error: Server busy" gives 100 and stays unchanged.
			Assert.Equal(iCode, new OnlineActivation().CheckError(ref sAnswer));
			Assert.Equal(sMessage, sAnswer);
		}

		[Theory]
		[InlineData(100, true, 2)]
		[InlineData(200, false, 3)]
		[InlineData(300, false, 5)]
		[InlineData(400, false, 3)]
		public void CheckErrors_SetsTheStateFrom200Up(int iCode, bool bValid, short iStatus)
		{
			// A 30-day trial is started first so the application code has stored state; per the
			// data, 100 keeps the result valid and status 2, while 200, 300 and 400 give 3, 5 and
			// 3.
			CZenreVanControl control = NewControl(0, 30);
			control.ActivateSecurity();

			Assert.Equal(bValid, new CLicense().CheckErrors("Error", iCode, sAppCode));
			Assert.Equal(iStatus, control.GetLicenseStatus());
		}

		[Fact]
		public void OnlineActivation_RefusedByTheServer_StoresNoKey()
		{
			// Binding to port 0 lets the system choose a free port, which is read and then
			// released for the server process to take.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int iPort = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();

			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivationServer.exe") + "\" " + iPort);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (Process server = Process.Start(start))
			{
				try
				{
					// Waits for the server's "Listening" line so the control's request is not sent
					// before the listener has started.
					server.StandardOutput.ReadLine();
					CZenreVanControl control = NewControl();
					control.SetLicenseKey("KEY-1234");
					control.InternetUnlockAddress = "localhost:" + iPort;
					Assert.Equal(0, control.ActivateSecurity());
					// A fresh control reads the stored key back, and the empty string shows the
					// refused key was not saved.
					Assert.Equal("", NewControl().GetLicenseKey());

					// The server writes each request's path and query, so this line is the
					// control's activation request.
					string sRequest = server.StandardOutput.ReadLine();
					Assert.StartsWith("/Activate.aspx?", sRequest);
					Assert.Contains("&CK=0&", sRequest);
					Assert.Contains("&AC=" + sAppCode + "&", sRequest);
					Assert.Contains("&LK=KEY-1234&", sRequest);
				}
				finally
				{
					// Kill is needed because the server loops forever and never exits by itself.
					server.Kill();
				}
			}
		}
	}
}
