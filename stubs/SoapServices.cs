// A STAND-IN, not the real services: a small working replacement, on this machine, for the web
// services that the library calls, which can't be had here. The simulator service (the [endPoint]
// of the settings, /Simulador.svc), the check service (/ws/index.php), the log service
// (/ws/log.php), the sessions service (/ws/sessionsPS.php) and the CRM service
// (/CRMService/CrmService.svc), on every port it is given. Its data is services.xml beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace Stubs
{
	public class SoapServices : IDisposable
	{
		/// <summary>
		/// Each call taken: its SOAPAction and its body.
		/// </summary>
		public readonly List<string[]> calls = new List<string[]> ();

		private readonly HttpListener listener = new HttpListener ();
		private readonly XmlDocument data = new XmlDocument ();
		private readonly HashSet<string> endedClasses = new HashSet<string> ();
		private readonly HashSet<string> openDemos = new HashSet<string> ();
		private int lastSessionId = 5000;

		public SoapServices(params int[] ports)
		{
			data.Load (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "services.xml"));
			foreach (int port in ports)
				foreach (string host in new[]{ "127.0.0.1", "sessions.example", "logs.example", "ws-check.example", "crm-service.example" })
					listener.Prefixes.Add ("http://" + host + ":" + port + "/");
			listener.Start ();
			new Thread (serve){ IsBackground = true }.Start ();
		}

		public void Dispose()
		{
			listener.Close ();
		}

		/// <summary>
		/// The bodies of the calls taken with this SOAPAction.
		/// </summary>
		public List<string> taken(string action)
		{
			lock (calls)
				return calls.FindAll (call => call [0] == action).ConvertAll (call => call [1]);
		}

		private void serve()
		{
			while (true) {
				HttpListenerContext context;
				try {
					context = listener.GetContext ();
				} catch (Exception) {
					return;
				}
				string action = (context.Request.Headers ["SOAPAction"] ?? "").Trim ('"');
				string body = new StreamReader (context.Request.InputStream).ReadToEnd ();
				lock (calls)
					calls.Add (new[]{ action, body });
				Console.WriteLine (context.Request.Url.AbsolutePath + " " + action + "\n" + body + "\n");

				int status = 200;
				string answer;
				try {
					XmlDocument request = new XmlDocument ();
					request.LoadXml (body);
					answer = route (context.Request.Url.AbsolutePath, action, request);
					if (answer == null) {
						status = 404;
						answer = "Not found";
					} else {
						answer = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + answer + "</s:Body></s:Envelope>";
					}
				} catch (Exception e) {
					status = 500;
					answer = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultcode>s:Server</faultcode><faultstring>" + SecurityElement.Escape (e.Message) + "</faultstring></s:Fault></s:Body></s:Envelope>";
				}
				byte[] bytes = Encoding.UTF8.GetBytes (answer);
				context.Response.StatusCode = status;
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write (bytes, 0, bytes.Length);
				context.Response.Close ();
			}
		}

		private static string text(XmlNode node, string name)
		{
			XmlNode found = node.SelectSingleNode (".//*[local-name()='" + name + "']");
			return found == null ? "" : found.InnerText;
		}

		/// <summary>
		/// The body of the answer; null for a path that no service serves.
		/// </summary>
		private string route(string path, string action, XmlDocument request)
		{
			switch (path) {

			case "/Simulador.svc":
				if (action == "ISimulador/ExecuteTransaction")
					return executeTransaction ((XmlElement)request.GetElementsByTagName ("request", "*") [0].SelectSingleNode ("*"));
				break;

			case "/ws/index.php":
				if (action == "checkWSSoc" && text (request, "KEY") != "")
					return "<ns1:checkWSSocResponse xmlns:ns1=\"http://tempuri.org\"><return>OK</return></ns1:checkWSSocResponse>";
				break;

			case "/ws/log.php":
				if (action == "sendLog")
					return "<ns1:sendLogResponse xmlns:ns1=\"http://tempuri.org\"><return>OK</return></ns1:sendLogResponse>";
				break;

			case "/ws/sessionsPS.php":
				string aulaId = text (request, "AULA_ID");
				if (action == "createPSDemo")
					lock (openDemos)
						openDemos.Add (aulaId);
				if (action == "closePSDemo")
					lock (openDemos)
						if (!openDemos.Remove (aulaId))
							throw new InvalidOperationException ("Unknown demo " + aulaId);
				if (action == "createPSSession" || action == "createPSDemo" || action == "closePSDemo" || action == "closeSession2")
					return "<ns1:" + action + "Response xmlns:ns1=\"http://tempuri.org\"><return>OK</return></ns1:" + action + "Response>";
				break;

			case "/CRMService/CrmService.svc":
				foreach (XmlElement simulator in data.GetElementsByTagName ("SIMULATOR"))
					if (action == "ICrmService/GetKeyWithoutDate" && simulator.GetAttribute ("CODE") == text (request, "simulatorCode"))
						return "<GetKeyWithoutDateResponse xmlns=\"http://tempuri.org/\"><GetKeyWithoutDateResult>" + SecurityElement.Escape (simulator.GetAttribute ("KEY")) + "</GetKeyWithoutDateResult></GetKeyWithoutDateResponse>";
				break;

			default:
				return null;
			}
			throw new InvalidOperationException ("The call " + action + " was refused");
		}

		/// <summary>
		/// The simulator service: answers a login with the student's classes not yet ended, a
		/// session begin with a new session id, and ends the class of a session end.
		/// </summary>
		private string executeTransaction(XmlElement request)
		{
			string answer;
			switch (request.LocalName) {

			case "LOGIN_REQUEST":
				XmlElement student = null;
				foreach (XmlElement candidate in data.GetElementsByTagName ("STUDENT"))
					if ((text (request, "ALUMN_CPF") != "" && candidate.GetAttribute ("CPF") == text (request, "ALUMN_CPF"))
					    || (text (request, "ALUMN_BIO") != "" && candidate.GetAttribute ("BIO") == text (request, "ALUMN_BIO")))
						student = candidate;
				if (student == null)
					return "<PROSIMULADOR><COD_RETURN>01</COD_RETURN><MESSAGE>Alumno no encontrado</MESSAGE><LESSON>false</LESSON></PROSIMULADOR>";

				StringBuilder classes = new StringBuilder ();
				foreach (XmlElement aula in student.GetElementsByTagName ("AULA"))
					lock (endedClasses)
						if (!endedClasses.Contains (aula.GetAttribute ("ID")))
							classes.Append ("<LECTURE_CONFIG><AULA_ID>" + SecurityElement.Escape (aula.GetAttribute ("ID")) + "</AULA_ID><EXERCICE_BLOCK>" + SecurityElement.Escape (aula.GetAttribute ("EXERCICE_BLOCK")) + "</EXERCICE_BLOCK></LECTURE_CONFIG>");
				answer = "<COD_RETURN>00</COD_RETURN><MESSAGE>Login correcto</MESSAGE><LESSON>";
				if (classes.Length == 0)
					answer += "false";
				else
					answer += "<ASSIGNED_INSTRUCTOR_CPF>" + SecurityElement.Escape (student.GetAttribute ("INSTRUCTOR_CPF")) + "</ASSIGNED_INSTRUCTOR_CPF><ASSIGNED_INSTRUCTOR_NAME>" + SecurityElement.Escape (student.GetAttribute ("INSTRUCTOR_NAME")) + "</ASSIGNED_INSTRUCTOR_NAME>" + classes;
				answer += "</LESSON>";
				break;

			case "SESSION_BEGIN_REQUEST":
				answer = "<COD_RETURN>00</COD_RETURN><MESSAGE>Sesion iniciada</MESSAGE><SESSION_ID>" + Interlocked.Increment (ref lastSessionId) + "</SESSION_ID>";
				break;

			case "SESSION_END_REQUEST":
				string aulaId = text (request, "SESSION_ID");
				bool known = false;
				foreach (XmlElement aula in data.GetElementsByTagName ("AULA"))
					known |= aula.GetAttribute ("ID") == aulaId;
				if (known)
					lock (endedClasses)
						endedClasses.Add (aulaId);
				answer = known ? "<COD_RETURN>00</COD_RETURN><MESSAGE>Sesion terminada</MESSAGE>" : "<COD_RETURN>02</COD_RETURN><MESSAGE>Aula desconocida</MESSAGE>";
				break;

			default:
				throw new InvalidOperationException ("Unknown request " + request.LocalName);
			}
			return "<PROSIMULADOR>" + answer + "</PROSIMULADOR>";
		}

		/// <summary>
		/// Runs the services until it is stopped, on the ports given, or else on port 80 (the
		/// services' host names) and 8731 (the [endPoint]).
		/// </summary>
		static void Main(string[] args)
		{
			int[] ports = args.Length > 0 ? Array.ConvertAll (args, int.Parse) : new[]{ 80, 8731 };
			using (new SoapServices (ports)) {
				Console.WriteLine ("Stand-in web services on ports " + string.Join (" and ", ports));
				Thread.Sleep (Timeout.Infinite);
			}
		}
	}
}
