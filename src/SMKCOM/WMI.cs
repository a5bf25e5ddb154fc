/*
 * Keeps the machine id and the local SQLite database. dbFunc is the entry point: it takes a
 * function name, reads that function's request XML from Data\Prosimulador, and then does one of
 * three things: stores classes in AULAS_PS, writes a response XML file back, or queues a ready
 * SOAP call in SESSIONS_PS. LOG.sendLog puts calls that could not be sent into LOGS through
 * queueLog. The two send functions later post the queued rows in ID order, deleting each row only
 * after its post returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml;
using Mono.Data.Sqlite;

namespace SMKCOM
{
	/// <summary>
	/// The machine's id, and the local SQLite database: the classes of the students, and the calls
	/// that wait to be sent to the sessions and log services.
	/// </summary>
	public class WMI
	{
		private static readonly string dbFile = Path.Combine ("Data", "Prosimulador", "ProSimulador.db");
		private const string folder = @".\Data\Prosimulador\";

		/// <summary>
		/// The MAC address of the first network card that is not the loopback.
		/// </summary>
		public string getHWID()
		{
			// The first non-loopback card in the platform's listing wins, whatever its state.
			// PhysicalAddress.ToString gives its bytes as hex digits with no separators, such as
			// 00163E2A7B1C.
			foreach (NetworkInterface card in NetworkInterface.GetAllNetworkInterfaces ())
				if (card.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					return card.GetPhysicalAddress ().ToString ();
			// With only loopback cards, or none, the id is the empty string.
			return "";
		}

		private static SqliteConnection open()
		{
			SqliteConnection conn = new SqliteConnection ("Data Source=" + dbFile);
			conn.Open ();
			// Every open makes sure the three tables exist, so a new database file needs no setup
			// step. The AUTOINCREMENT ids of the two queues give the order of sending.
			execute (conn, "CREATE TABLE IF NOT EXISTS AULAS_PS (AULA_ID TEXT PRIMARY KEY, EXERCICE_BLOCK TEXT, SERIAL_NUMBER TEXT, HWID TEXT, ASSIGNED_INSTRUCTOR_CPF TEXT, ASSIGNED_INSTRUCTOR_NAME TEXT, STATUS INTEGER DEFAULT 0, STATUS_SIM TEXT);" +
				"CREATE TABLE IF NOT EXISTS SESSIONS_PS (ID INTEGER PRIMARY KEY AUTOINCREMENT, OPERATION TEXT, MESSAGE TEXT);" +
				"CREATE TABLE IF NOT EXISTS LOGS (ID INTEGER PRIMARY KEY AUTOINCREMENT, MESSAGE TEXT)");
			return conn;
		}

		private static SqliteCommand command(SqliteConnection conn, string sql, params object[] namesAndValues)
		{
			SqliteCommand cmd = new SqliteCommand (sql, conn);
			// Takes name and value pairs. An odd last item has no value and is skipped, because i
			// + 1 must stay inside the array. Values may be any object, DBNull included.
			for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
				cmd.Parameters.AddWithValue ((string)namesAndValues [i], namesAndValues [i + 1]);
			return cmd;
		}

		private static void execute(SqliteConnection conn, string sql, params object[] namesAndValues)
		{
			using (SqliteCommand cmd = command (conn, sql, namesAndValues))
				cmd.ExecuteNonQuery ();
		}

		/// <summary>
		/// Uses the caller's connection, unlike queueLog, which opens its own; this lets dbFunc
		/// queue several rows on one connection.
		/// </summary>
		private static void queueSession(SqliteConnection conn, string operation, string message)
		{
			execute (conn, "INSERT INTO SESSIONS_PS (OPERATION, MESSAGE) VALUES (@operation, @message)", "@operation", operation, "@message", message);
		}

		internal static void queueLog(string message)
		{
			using (SqliteConnection conn = open ())
				execute (conn, "INSERT INTO LOGS (MESSAGE) VALUES (@message)", "@message", message);
		}

		/// <summary>
		/// Sends the rows that the query gives (ID, action, message) in turn to url, deleting each
		/// one sent from table. The first failure is thrown and keeps the rest.
		/// </summary>
		private static void sendQueued(SqliteConnection conn, string query, string table, string url)
		{
			// All rows are read into memory first, so the reader is closed before any DELETE runs
			// on the same connection.
			List<string[]> rows = new List<string[]> ();
			using (SqliteCommand cmd = command (conn, query))
			using (SqliteDataReader reader = cmd.ExecuteReader ())
				while (reader.Read ())
					rows.Add (new string[]{ reader.GetInt64 (0).ToString (), reader.GetString (1), reader.GetString (2) });

			foreach (string[] row in rows) {
				// If this post throws, this row and all later rows stay queued and the exception
				// leaves dbFunc. A row is deleted only once its post has returned.
				SOAP.performSOAPOperation (row [2], row [1], url);
				execute (conn, "DELETE FROM " + table + " WHERE ID = @id", "@id", row [0]);
			}
		}

		/// <summary>
		/// Runs the function that parameters[0] names over the database. Those that take a request
		/// read it from the XML file that the caller wrote in Data\Prosimulador.
		/// </summary>
		public void dbFunc(string[] parameters)
		{
			string function = parameters [0];
			// insertAulasPS reads aulasPSRequest.xml. Every other function reads a file named
			// after itself, such as createPSDemo.xml.
			string requestFile = folder + (function == "insertAulasPS" ? "aulasPSRequest" : function) + ".xml";
			// A missing file gives an empty request. XML.getElement then returns "false" for every
			// name, since empty text is not XML.
			string request = File.Exists (requestFile) ? File.ReadAllText (requestFile) : "";
			using (SqliteConnection conn = open ()) {
				switch (function) {

				case "insertAulasPS":
					string[] aulaIds = XML.getAllElements (request, "AULA_ID");
					string[] exerciceBlocks = XML.getAllElements (request, "EXERCICE_BLOCK");
					string serialNumber = XML.getElement (request, "SERIAL_NUMBER"), hwid = XML.getElement (request, "HWID");
					string instructorCPF = XML.getElement (request, "ASSIGNED_INSTRUCTOR_CPF"), instructorName = XML.getElement (request, "ASSIGNED_INSTRUCTOR_NAME");
					// The i-th AULA_ID is paired with the i-th EXERCICE_BLOCK by position. Serial,
					// HWID and instructor come from the first element of each name and are shared
					// by all the classes.
					for (int i = 0; i < aulaIds.Length; i++) {
						// Skips the "false" that getAllElements gives when there is no AULA_ID,
						// and skips empty ids.
						if (aulaIds [i] != "false" && aulaIds [i] != "") {
							// INSERT OR REPLACE on an existing AULA_ID deletes the old row and
							// adds a new one. STATUS goes back to 0, STATUS_SIM is cleared, and
							// the class gets a new rowid, so nextAulaPS reaches it after the
							// classes stored before.
							execute (conn, "INSERT OR REPLACE INTO AULAS_PS (AULA_ID, EXERCICE_BLOCK, SERIAL_NUMBER, HWID, ASSIGNED_INSTRUCTOR_CPF, ASSIGNED_INSTRUCTOR_NAME, STATUS) VALUES (@id, @block, @serial, @hwid, @cpf, @name, 0)",
								"@id", aulaIds [i], "@block", exerciceBlocks [i], "@serial", serialNumber, "@hwid", hwid, "@cpf", instructorCPF, "@name", instructorName);
						}
					}
					break;

				case "nextAulaPS":
					string[] aula = new string[]{ "", "", "", "" };
					using (SqliteCommand cmd = command (conn, "SELECT AULA_ID, EXERCICE_BLOCK, ASSIGNED_INSTRUCTOR_CPF, ASSIGNED_INSTRUCTOR_NAME FROM AULAS_PS WHERE STATUS = 0 ORDER BY rowid LIMIT 1"))
					using (SqliteDataReader reader = cmd.ExecuteReader ())
						if (reader.Read ())
							for (int i = 0; i < aula.Length; i++)
								aula [i] = reader.IsDBNull (i) ? "" : reader.GetString (i);

					XmlTextWriter writer = new XmlTextWriter (folder + "nextAulaPSResponse.xml", Encoding.UTF8);
					writer.WriteStartDocument ();
					writer.WriteStartElement ("PROSIMULADOR");
					// An empty AULA_ID means no pending class: COD_RETURN is 7 and the lesson
					// fields are empty.
					writer.WriteElementString ("COD_RETURN", aula [0] != "" ? "00" : "7");
					writer.WriteElementString ("MESSAGE", aula [0] != "" ? "Mensaje OK" : "No existe un id de aula");
					writer.WriteStartElement ("LESSON");
					writer.WriteElementString ("ASSIGNED_INSTRUCTOR_CPF", aula [2]);
					writer.WriteElementString ("ASSIGNED_INSTRUCTOR_NAME", aula [3]);
					writer.WriteStartElement ("LECTURE_CONFIG");
					writer.WriteElementString ("AULA_ID", aula [0]);
					writer.WriteElementString ("EXERCICE_BLOCK", aula [1]);
					writer.WriteEndElement ();
					writer.WriteEndElement ();
					writer.WriteEndElement ();
					writer.WriteEndDocument ();
					writer.Close ();
					break;

				case "createPSSession":
					string[] sessionIds = XML.getAllElements (request, "AULA_ID");
					string[] sessionBlocks = XML.getAllElements (request, "EXERCICE_BLOCK");
					string sessionSerial = XML.getElement (request, "SERIAL_NUMBER"), sessionHwid = XML.getElement (request, "HWID");
					for (int i = 0; i < sessionIds.Length; i++) {
						if (sessionIds [i] != "false" && sessionIds [i] != "")
							queueSession (conn, "createPSSession", SOAP.buildCreatePSSession (sessionIds [i], sessionSerial, sessionHwid, sessionBlocks [i]));
					}
					break;

				case "createPSDemo":
					queueSession (conn, "createPSDemo", SOAP.buildCreatePSDemo (XML.getElement (request, "AULA_ID"), XML.getElement (request, "SERIAL_NUMBER"), XML.getElement (request, "HWID"), XML.getElement (request, "BEGIN_TIME")));
					break;

				case "updateStatusAulaPS":
					string statusSim = XML.getElement (request, "STATUS_SIM");
					// A request without STATUS_SIM gives "false", which is bound as NULL, so
					// COALESCE keeps the stored value. An unknown AULA_ID updates no row.
					execute (conn, "UPDATE AULAS_PS SET STATUS = @status, STATUS_SIM = COALESCE(@statusSim, STATUS_SIM) WHERE AULA_ID = @id",
						"@status", XML.getElement (request, "STATUS"), "@statusSim", statusSim == "false" ? (object)DBNull.Value : statusSim, "@id", XML.getElement (request, "AULA_ID"));
					break;

				case "compSessionPSSocrates":
					long found;
					// SQLite returns COUNT(*) as a 64-bit integer, hence the long.
					using (SqliteCommand cmd = command (conn, "SELECT COUNT(*) FROM AULAS_PS WHERE AULA_ID = @id", "@id", XML.getElement (request, "AULA_ID")))
						found = (long)cmd.ExecuteScalar ();
					File.WriteAllText (folder + "responseCompSessionPSSocrates.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><compSessionPSSocrates><EXISTE_AULA>" + (found > 0 ? "S" : "N") + "</EXISTE_AULA></compSessionPSSocrates>");
					break;

				case "writePSSession":
					// Queued under the closeSession2 action that sendSessionsSQLite posts it with,
					// and with an empty token.
					queueSession (conn, "closeSession2", SOAP.buildCloseSession2 (XML.getElement (request, "AULA_ID"), XML.getElement (request, "BEGIN_TIME"), XML.getElement (request, "END_TIME"),
						XML.getElement (request, "STATUS"), XML.getElement (request, "SERIAL_NUMBER"), XML.getElement (request, "HWID"), ""));
					break;

				case "sendSessionsSQLite":
					sendQueued (conn, "SELECT ID, OPERATION, MESSAGE FROM SESSIONS_PS ORDER BY ID", "SESSIONS_PS", SOAP.sessionsURL);
					break;

				case "sendLogsSQLite":
					// LOGS has no action column, so the query supplies the constant sendLog as the
					// second column that sendQueued reads.
					sendQueued (conn, "SELECT ID, 'sendLog', MESSAGE FROM LOGS ORDER BY ID", "LOGS", LOG.logURL);
					break;
				}
			}
		}
	}
}
