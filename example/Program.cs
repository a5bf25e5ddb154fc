using System;
using System.IO;
using ProSimuladorDLL;

namespace Example
{
	/// <summary>
	/// Does the hosts' part: the simulator's requests (send), the batch host's jobs (batch), and
	/// the token and connection checks. Run it from the folder that holds Data.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			switch (args.Length > 0 ? args [0] : "") {

			case "send":
				// One proSimSOAP for all the files, as the simulator keeps one.
				proSimSOAP soap = new proSimSOAP ();
				for (int i = 1; i < args.Length; i++)
					Console.WriteLine ("reply " + args [i] + ":\n" + soap.sendSOAPMessage (File.ReadAllText (args [i])));
				return 0;

			case "batch":
				ReadSessions batch = new ReadSessions ();
				Console.WriteLine ("readDataDir: " + batch.readDataDir ());
				Console.WriteLine ("readReplay: " + batch.readReplay ());
				Console.WriteLine ("readTelemetry: " + batch.readTelemetry ());
				Console.WriteLine ("readDiagnosticFileError: " + batch.readDiagnosticFileError ());
				Console.WriteLine ("sendSessionsSQLite: " + batch.sendSessionsSQLite ());
				Console.WriteLine ("sendLogsSQLite: " + batch.sendLogsSQLite ());
				return 0;

			case "token":
				Console.WriteLine ("token: " + new proSimSOAP ().getToken ());
				return 0;

			case "checkws":
				Console.WriteLine ("checkWS: " + new proSimSOAP ().checkWS ());
				return 0;
			}
			Console.WriteLine ("usage: Example.exe send FILE... | batch | token | checkws");
			return 2;
		}
	}
}
