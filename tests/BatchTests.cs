/*
 * Runs ReadSessions against SoapServices listeners and a python FTP server. The tests check that
 * calls waiting as files in Data\Sessions, or as rows in SESSIONS_PS and LOGS, are sent and then
 * removed, and that files in Temp are uploaded. When a service is down, the batch returns an error
 * code and keeps what waits, except files more than ten days old, which it deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ProSimuladorDLL;
using SMKCOM;
using Stubs;
using Xunit;

namespace Tests
{
	/// <summary>
	/// ReadSessions: what waits in the data folder and in the database.
	/// </summary>
	public class BatchTests : TestFolder
	{
		/// <summary>
		/// A complete sendLog call, as a .tsn file holds it. Its TITLE lets the test find it among
		/// the other sendLog calls.
		/// </summary>
		private const string tsn = "<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><ns1:sendLog xmlns:ns1=\"http://tempuri.org\"><__numeric_0><TITLE>Desde tsn</TITLE></__numeric_0></ns1:sendLog></SOAP-ENV:Body></SOAP-ENV:Envelope>";

		private static string queued(string name)
		{
			return Path.Combine ("Data", "Sessions", name);
		}

		[Fact]
		public void ReadDataDirSendsWhatWaits()
		{
			// Port 80 serves the sessions and log host names and 8731 the simulator endpoint, so
			// every file kind has a service to reach.
			using (SoapServices services = new SoapServices (80, 8731)) {
				File.WriteAllText (queued ("request.xml"), RequestTests.login ("11122233344", ""));
				File.WriteAllText (queued ("cancel.ssn"), "<SESSION_STATUS_REQUEST/>");
				File.WriteAllText (queued ("log.tsn"), tsn);
				LOG.writePSSession2 ("2001", "2026-12-13 10:00:00", "2026-12-13 10:45:00", "3", "SIM-0001", "00163E2A7B1C", "");

				Assert.Equal ((int)ErrorNum.SMK_OK, new ReadSessions ().readDataDir ());
				// Every sent file is deleted; only .xsl files stay in the folder.
				Assert.Empty (Directory.GetFiles (Path.Combine ("Data", "Sessions")).Where (file => !file.EndsWith (".xsl")));
				Assert.Equal ("11122233344", XML.getElement (Assert.Single (services.taken ("ISimulador/ExecuteTransaction")), "ALUMN_CPF"));
				Assert.Contains (services.taken ("sendLog"), call => XML.getElement (call, "TITLE") == "Desde tsn");
				Assert.Equal ("2001", XML.getElement (Assert.Single (services.taken ("closeSession2")), "AULA_ID"));
			}
		}

		[Fact]
		public void FailedFilesStayForTenDays()
		{
			File.WriteAllText (queued ("recent.tsn"), tsn);
			File.WriteAllText (queued ("old.tsn"), tsn);
			LOG.writePSSession2 ("2001", "2026-12-13 10:00:00", "2026-12-13 10:45:00", "3", "SIM-0001", "00163E2A7B1C", "");
			LOG.writePSSession2 ("2002", "2026-12-13 10:00:00", "2026-12-13 10:45:00", "3", "SIM-0001", "00163E2A7B1C", "");
			// Eleven days is past the ten-day limit. With no service running every send fails, so
			// only a file's age decides whether it is deleted.
			File.SetLastWriteTime (queued ("old.tsn"), DateTime.Now.AddDays (-11));
			File.SetLastWriteTime (queued ("2002.pss"), DateTime.Now.AddDays (-11));

			new ReadSessions ().readDataDir ();
			Assert.True (File.Exists (queued ("recent.tsn")));
			Assert.True (File.Exists (queued ("2001.pss")));
			Assert.False (File.Exists (queued ("old.tsn")));
			Assert.False (File.Exists (queued ("2002.pss")));
		}

		/// <summary>
		/// A login and a demo with no internet queue their calls, which are sent once the
		/// sessions service is up.
		/// </summary>
		[Fact]
		public void SendSessionsSQLiteSendsTheQueue()
		{
			// Only 8731 is up, so the simulator answers the login and the session begin. The
			// sessions service on port 80 is down, so the createPSSession and createPSDemo calls
			// are queued.
			using (new SoapServices (8731)) {
				new proSimSOAP ().sendSOAPMessage (RequestTests.login ("55544433322", ""));
				ServiceTests.send (new proSimSOAP (), "SESSION_BEGIN_REQUEST", "<SIMULATION_TYPE>5</SIMULATION_TYPE><SESSION_ID>0</SESSION_ID>");
			}
			ReadSessions batch = new ReadSessions ();
			// Nothing listens on port 80, so the send fails and both rows stay, in ID order.
			Assert.Equal ((int)ErrorNum.SMK_NO_CONNECTION, batch.sendSessionsSQLite ());
			Assert.Equal (new[]{ "createPSSession", "createPSDemo" }, column ("SELECT OPERATION FROM SESSIONS_PS ORDER BY ID"));

			using (SoapServices services = new SoapServices (80)) {
				Assert.Equal ((int)ErrorNum.SMK_OK, batch.sendSessionsSQLite ());
				// The rows are sent in ID order, which is the order they were queued in.
				Assert.Equal (new[]{ "createPSSession", "createPSDemo" }, services.calls.Select (call => call [0]));
				Assert.Equal ("2001", XML.getElement (services.taken ("createPSSession") [0], "AULA_ID"));
			}
			// Checked after the listener is closed: every row sent was deleted.
			Assert.Empty (column ("SELECT ID FROM SESSIONS_PS"));
		}

		[Fact]
		public void SendLogsSQLiteSendsTheQueue()
		{
			// With no services at all, the log calls these requests make cannot be sent and are
			// left in LOGS.
			new proSimSOAP ().sendSOAPMessage (RequestTests.request ("LOGOUT_REQUEST", ""));
			new proSimSOAP ().sendSOAPMessage (RequestTests.request ("GRADES_REQUEST", ""));
			ReadSessions batch = new ReadSessions ();
			Assert.Equal ((int)ErrorNum.SMK_NO_CONNECTION, batch.sendLogsSQLite ());
			int waiting = column ("SELECT ID FROM LOGS").Count;
			Assert.NotEqual (0, waiting);

			using (SoapServices services = new SoapServices (80)) {
				Assert.Equal ((int)ErrorNum.SMK_OK, batch.sendLogsSQLite ());
				Assert.Equal (waiting, services.taken ("sendLog").Count);
				// The GRADES_REQUEST log was queued last, so it is the last one sent.
				Assert.Contains ("GRADES_REQUEST", services.taken ("sendLog") [waiting - 1]);
			}
			Assert.Empty (column ("SELECT ID FROM LOGS"));
		}
	}

	/// <summary>
	/// ReadSessions: the files in .\Temp uploaded to the FTP stand-in.
	/// </summary>
	public class UploadTests : TestFolder
	{
		private static string temp(string name)
		{
			return Path.Combine ("Temp", name);
		}

		[Fact]
		public void TempFilesAreUploaded()
		{
			string ftpRoot = Path.Combine (root, "ftp");
			Process ftp = Process.Start (new ProcessStartInfo ("/usr/bin/python3", "\"" + Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "ftp.py") + "\" \"" + ftpRoot + "\"") { UseShellExecute = false });
			try {
				// Waits for the server to take connections.
				for (int i = 0; i < 300; i++) {
					try {
						new TcpClient ("127.0.0.1", 21).Close ();
						break;
					} catch (SocketException) {
						Thread.Sleep (100);
					}
				}
				Directory.CreateDirectory ("Temp");
				foreach (string name in new[]{ "a.smkr", "b.smkt", "c.smkd", "d.csv" })
					File.WriteAllText (temp (name), "data of " + name);

				ReadSessions batch = new ReadSessions ();
				Assert.Equal ((int)ErrorNum.SMK_OK, batch.readReplay ());
				Assert.Equal ((int)ErrorNum.SMK_OK, batch.readTelemetry ());
				Assert.False (File.Exists (temp ("d.csv")));
				File.WriteAllText (temp ("e.csv"), "");
				Assert.Equal ((int)ErrorNum.SMK_OK, batch.readDiagnosticFileError ());

				Assert.Empty (Directory.GetFiles ("Temp"));
				string uploaded = Path.Combine (ftpRoot, "httpdocs", "rep_telem");
				// Only the three .smk files reach httpdocs/rep_telem; the .csv files are removed
				// without being uploaded.
				Assert.Equal (new[]{ "a.smkr", "b.smkt", "c.smkd" }, Directory.GetFiles (uploaded).Select (Path.GetFileName).OrderBy (name => name));
				Assert.Equal ("data of c.smkd", File.ReadAllText (Path.Combine (uploaded, "c.smkd")));
			} finally {
				// Placed in finally, so the server process ends even when an assertion fails.
				ftp.Kill ();
				ftp.WaitForExit ();
			}
		}

		[Fact]
		public void FailedUploadsStayForTenDays()
		{
			ReadSessions batch = new ReadSessions ();
			// Temp does not exist yet, which gives SMK_WRONG_FOLDER.
			Assert.Equal ((int)ErrorNum.SMK_WRONG_FOLDER, batch.readReplay ());

			Directory.CreateDirectory ("Temp");
			File.WriteAllText (temp ("recent.smkr"), "");
			File.WriteAllText (temp ("old.smkr"), "");
			File.SetLastWriteTime (temp ("old.smkr"), DateTime.Now.AddDays (-11));
			// No FTP server runs, so the upload fails: the recent file stays and the
			// eleven-day-old one is deleted.
			Assert.Equal ((int)ErrorNum.SMK_SOAP_UNAVAILABLE, batch.readReplay ());
			Assert.True (File.Exists (temp ("recent.smkr")));
			Assert.False (File.Exists (temp ("old.smkr")));
		}
	}
}
