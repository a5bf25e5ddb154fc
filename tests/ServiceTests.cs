/*
 * Runs the simulator's requests against SoapServices, which records the requests it receives so
 * they can be read back by operation name. Results are checked in three places: the reply codes,
 * the rows that the library writes to its SQLite database, and the files in the copied Data
 * folder. A login stores the offered classes, session begin and end change their status, and a
 * session end or other service call that cannot be delivered is kept, either as a queued database
 * row or as a .pss file.
 */
using System;
using System.IO;
using ProSimuladorDLL;
using SMKCOM;
using Stubs;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The simulator's requests with the stand-in services up: the named hosts on port 80 and the
	/// endpoint on 8731.
	/// </summary>
	public class ServiceTests : TestFolder
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets fresh services and an
		/// empty record of taken requests.
		/// </summary>
		private readonly SoapServices services = new SoapServices (80, 8731);

		/// <summary>
		/// Stops the services first; the base then restores the current directory and deletes the
		/// temporary folder.
		/// </summary>
		public override void Dispose()
		{
			services.Dispose ();
			base.Dispose ();
		}

		internal static string send(proSimSOAP soap, string operation, string fields)
		{
			return soap.sendSOAPMessage (RequestTests.request (operation, fields));
		}

		/// <summary>
		/// Sends STATUS 3 and a fixed END_TIME, which the later tests find again in the queued row
		/// or the .pss file.
		/// </summary>
		internal static string end(proSimSOAP soap, string aulaId)
		{
			return send (soap, "SESSION_END_REQUEST", "<SESSION_ID>" + aulaId + "</SESSION_ID><STATUS>3</STATUS><BEGIN_TIME>2026-12-13 10:00:00</BEGIN_TIME><END_TIME>2026-12-13 10:45:00</END_TIME>");
		}

		[Fact]
		public void LoginWithCpfGetsTheClasses()
		{
			string reply = new proSimSOAP ().sendSOAPMessage (RequestTests.login ("11122233344", ""));
			// Service replies use two-digit codes such as 00, while replies built without a
			// service use 0.
			Assert.Equal ("00", XML.getElement (reply, "RETURN_CODE"));
			Assert.Equal ("1001", XML.getElement (reply, "SESSION_ID"));
			Assert.Equal ("Ana Souza", XML.getElement (reply, "ASSIGNED_INSTRUCTOR_NAME"));
			// Both classes of the student are stored with STATUS 0, but only the first one is
			// offered and sent once as createPSSession.
			Assert.Equal (new[]{ "1001|B1|SIM-0001|0", "1002|B2|SIM-0001|0" }, column ("SELECT AULA_ID || '|' || EXERCICE_BLOCK || '|' || SERIAL_NUMBER || '|' || STATUS FROM AULAS_PS ORDER BY AULA_ID"));
			Assert.Equal ("1001", XML.getElement (Assert.Single (services.taken ("createPSSession")), "AULA_ID"));
		}

		[Fact]
		public void LoginWithBioOrAnUnknownStudent()
		{
			string reply = new proSimSOAP ().sendSOAPMessage (RequestTests.login ("", "BIO-0002"));
			Assert.Equal ("00", XML.getElement (reply, "RETURN_CODE"));
			Assert.Equal ("2001", XML.getElement (reply, "SESSION_ID"));
			// One class: the log stays open to the reply.
			Assert.Contains (reply, File.ReadAllText (Path.Combine ("Data", "ProSimulador", "ProsimuladorDLL_login.log")));

			// An unknown CPF gives 01 with an empty SESSION_ID and adds no row, so only 2001 from
			// the BIO login remains.
			reply = new proSimSOAP ().sendSOAPMessage (RequestTests.login ("00000000000", ""));
			Assert.Equal ("01", XML.getElement (reply, "RETURN_CODE"));
			Assert.Equal ("", XML.getElement (reply, "SESSION_ID"));
			Assert.Equal (new[]{ "2001" }, column ("SELECT AULA_ID FROM AULAS_PS"));
		}

		[Fact]
		public void LoginWithNoStudentTakesTheNextLocalClass()
		{
			// With no student and no stored class, there is nothing to take, so the reply is code
			// 7.
			Assert.Equal ("7", XML.getElement (new proSimSOAP ().sendSOAPMessage (RequestTests.login ("", "")), "RETURN_CODE"));

			new proSimSOAP ().sendSOAPMessage (RequestTests.login ("11122233344", ""));
			// Beginning 1001 sets its STATUS to 1, so the anonymous login that follows takes 1002
			// and sends it as the second createPSSession.
			send (new proSimSOAP (), "SESSION_BEGIN_REQUEST", "<SIMULATION_TYPE>1</SIMULATION_TYPE><SESSION_ID>1001</SESSION_ID>");
			string reply = new proSimSOAP ().sendSOAPMessage (RequestTests.login ("", ""));
			Assert.Equal ("00", XML.getElement (reply, "RETURN_CODE"));
			Assert.Equal ("1002", XML.getElement (reply, "SESSION_ID"));
			Assert.Equal ("1002", XML.getElement (services.taken ("createPSSession") [1], "AULA_ID"));
		}

		[Fact]
		public void SessionBeginMarksTheClass()
		{
			new proSimSOAP ().sendSOAPMessage (RequestTests.login ("11122233344", ""));
			string reply = send (new proSimSOAP (), "SESSION_BEGIN_REQUEST", "<SIMULATION_TYPE>1</SIMULATION_TYPE><SESSION_ID>1001</SESSION_ID>");
			Assert.Equal ("0", XML.getElement (reply, "RETURN_CODE"));
			// Only the class that was begun moves from STATUS 0 to 1.
			Assert.Equal (new[]{ "1001|1", "1002|0" }, column ("SELECT AULA_ID || '|' || STATUS FROM AULAS_PS ORDER BY AULA_ID"));
		}

		[Fact]
		public void DemoIsOpenedAndClosedAtTheSessionsService()
		{
			// The same instance handles both begin and end, and the close request carries the
			// DEMO_ id that the create request opened.
			proSimSOAP soap = new proSimSOAP ();
			Assert.Equal ("00", XML.getElement (send (soap, "SESSION_BEGIN_REQUEST", "<SIMULATION_TYPE>5</SIMULATION_TYPE><SESSION_ID>0</SESSION_ID>"), "RETURN_CODE"));
			Assert.Equal ("0", XML.getElement (end (soap, "0"), "RETURN_CODE"));

			string demo = XML.getElement (Assert.Single (services.taken ("createPSDemo")), "AULA_ID");
			Assert.StartsWith ("DEMO_", demo);
			Assert.Equal (demo, XML.getElement (Assert.Single (services.taken ("closePSDemo")), "AULA_ID"));
		}

		[Fact]
		public void SessionEndOfAStoredClassIsQueued()
		{
			new proSimSOAP ().sendSOAPMessage (RequestTests.login ("11122233344", ""));
			Assert.Equal ("00", XML.getElement (end (new proSimSOAP (), "1001"), "RETURN_CODE"));
			// The class gets STATUS 2, and the STATUS sent with the end is stored as STATUS_SIM.
			Assert.Equal (new[]{ "2|3" }, column ("SELECT STATUS || '|' || STATUS_SIM FROM AULAS_PS WHERE AULA_ID = '1001'"));
			string queued = Assert.Single (column ("SELECT MESSAGE FROM SESSIONS_PS WHERE OPERATION = 'closeSession2'"));
			Assert.Equal ("1001", XML.getElement (queued, "AULA_ID"));
			Assert.Equal ("3", XML.getElement (queued, "STATUS"));

			// The service has ended the class: the next login offers the other one.
			Assert.Equal ("1002", XML.getElement (new proSimSOAP ().sendSOAPMessage (RequestTests.login ("11122233344", "")), "SESSION_ID"));
		}

		[Fact]
		public void SessionEndOfAnUnknownClassIsWrittenToThePssFile()
		{
			// Class 2001 is not in the fresh database, so the message goes to a .pss file named
			// after it and nothing is queued.
			Assert.Equal ("00", XML.getElement (end (new proSimSOAP (), "2001"), "RETURN_CODE"));
			string pss = File.ReadAllText (Path.Combine ("Data", "Sessions", "2001.pss"));
			Assert.Contains ("<ns1:closeSession2 ", pss);
			Assert.Equal ("2026-12-13 10:45:00", XML.getElement (pss, "END_TIME"));
			Assert.Empty (column ("SELECT ID FROM SESSIONS_PS"));
		}

		[Fact]
		public void EndpointPathThatIsNotServed()
		{
			// The copied ini is rewritten to point at an unserved path, so the reply carries the
			// HTTP 404 as its code.
			File.WriteAllText (Path.Combine ("Data", "ProSimulador.ini"), File.ReadAllText (Path.Combine ("Data", "ProSimulador.ini")).Replace ("/Simulador.svc", "/Other.svc"));
			Assert.Equal ("404", XML.getElement (new proSimSOAP ().sendSOAPMessage (RequestTests.login ("11122233344", "")), "RETURN_CODE"));

			// A session end that the service refuses is still kept.
			Assert.Equal ("00", XML.getElement (end (new proSimSOAP (), "2001"), "RETURN_CODE"));
			Assert.True (File.Exists (Path.Combine ("Data", "Sessions", "2001.pss")));
		}

		[Fact]
		public void CheckWSAnswersWhetherTheServiceIsUp()
		{
			Assert.Equal (1, new proSimSOAP ().checkWS ());
			// Stopping the services in the middle of the test turns the answer from 1 to 0;
			// Dispose runs again at teardown.
			services.Dispose ();
			Assert.Equal (0, new proSimSOAP ().checkWS ());
		}

		[Fact]
		public void GetTokenAsksTheCrmService()
		{
			// The token is the key returned by the service, and the request sends a simulatorCode
			// field.
			Assert.Equal ("7F3A-19C2-55D0", new proSimSOAP ().getToken ());
			Assert.Equal ("SIMULATOR_CODE_PLACEHOLDER", XML.getElement (Assert.Single (services.taken ("ICrmService/GetKeyWithoutDate")), "simulatorCode"));
			services.Dispose ();
			// With the services down, some other value comes back.
			Assert.NotEqual ("7F3A-19C2-55D0", new proSimSOAP ().getToken ());
		}
	}

	/// <summary>
	/// No internet: the endpoint is up, the named hosts on port 80 are down.
	/// </summary>
	public class NoInternetTests : TestFolder
	{
		/// <summary>
		/// Only the endpoint port is served.
		/// </summary>
		private readonly SoapServices services = new SoapServices (8731);

		public override void Dispose()
		{
			services.Dispose ();
			base.Dispose ();
		}

		[Fact]
		public void CallsWaitInTheDatabase()
		{
			// Login still replies 00 with only the endpoint up, and the calls that could not be
			// made are queued.
			Assert.Equal ("00", XML.getElement (new proSimSOAP ().sendSOAPMessage (RequestTests.login ("11122233344", "")), "RETURN_CODE"));
			proSimSOAP demo = new proSimSOAP ();
			Assert.Equal ("00", XML.getElement (ServiceTests.send (demo, "SESSION_BEGIN_REQUEST", "<SIMULATION_TYPE>5</SIMULATION_TYPE><SESSION_ID>0</SESSION_ID>"), "RETURN_CODE"));
			Assert.Equal ("0", XML.getElement (ServiceTests.end (demo, "0"), "RETURN_CODE"));
			Assert.Equal ("00", XML.getElement (ServiceTests.end (new proSimSOAP (), "1001"), "RETURN_CODE"));

			// The IDs keep the call order: session create from the login, then demo create, then
			// the close of 1001.
			Assert.Equal (new[]{ "createPSSession", "createPSDemo", "closeSession2" }, column ("SELECT OPERATION FROM SESSIONS_PS ORDER BY ID"));
			Assert.Equal ("1001", XML.getElement (column ("SELECT MESSAGE FROM SESSIONS_PS ORDER BY ID") [0], "AULA_ID"));
			// Assert.All passes on an empty list, so the next line checks that at least one log
			// row exists.
			Assert.All (column ("SELECT MESSAGE FROM LOGS"), message => Assert.Contains ("<ns1:sendLog ", message));
			Assert.NotEmpty (column ("SELECT MESSAGE FROM LOGS"));
		}
	}
}
