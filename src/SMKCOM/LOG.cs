using System;
using System.IO;
using System.Net;
using ProSimuladorDLL;

namespace SMKCOM
{
	/// <summary>
	/// A log file of its own for each job, and the calls that report to the log service.
	/// </summary>
	public class LOG
	{
		internal const string logURL = "http://logs.example/ws/log.php";

		private string logFile;
		private StreamWriter writer;

		public void setLogFile(string path)
		{
			logFile = path.Replace ('\\', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Creates the file's folder when missing; append false truncates the file. Other handles
		/// may keep the same file open.
		/// </summary>
		public void openLogFile(bool append)
		{
			string folder = Path.GetDirectoryName (logFile);
			if (folder != "")
				Directory.CreateDirectory (folder);
			writer = new StreamWriter (new FileStream (logFile, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
		}

		/// <summary>
		/// Writes one dated line, or nothing when the log is not open.
		/// </summary>
		public void writeToLog(string text)
		{
			if (writer == null)
				return;
			writer.WriteLine (DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss") + " " + text);
			writer.Flush ();
		}

		public void closeLog()
		{
			if (writer != null) {
				writer.Close ();
				writer = null;
			}
		}

		/// <summary>
		/// Sends the entry to the log service; when that fails, the call waits in the local
		/// database until sendLogsSQLite sends it.
		/// </summary>
		public static void sendLog(string serialNumber, string hwid, string title, string content, string date, string source)
		{
			string call = SOAP.buildCall ("sendLog", "SERIAL_NUMBER", serialNumber, "HWID", hwid, "TITLE", title, "CONTENT", content, "DATE", date, "SOURCE", source);
			try {
				SOAP.performSOAPOperation (call, "sendLog", logURL);
			} catch (WebException) {
				WMI.queueLog (call);
			}
		}

		/// <summary>
		/// Writes the closeSession2 call to "AULA_ID.pss" in the data folder, where readDataDir
		/// sends it from.
		/// </summary>
		public static void writePSSession2(string aulaId, string beginTime, string endTime, string status, string serialNumber, string hwid, string token)
		{
			ConfigValues cfg = new ConfigValues ();
			cfg.readConfigFile (cfg.getConfigFile ());
			File.WriteAllText (Path.Combine (cfg.getDataDir (), aulaId + ".pss"), SOAP.buildCloseSession2 (aulaId, beginTime, endTime, status, serialNumber, hwid, token));
		}
	}
}
