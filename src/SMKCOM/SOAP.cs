using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

namespace SMKCOM
{
	/// <summary>
	/// Builds the SOAP calls and sends them by HTTP POST.
	/// </summary>
	public static class SOAP
	{
		internal const string sessionsURL = "http://sessions.example/ws/sessionsPS.php";

		/// <summary>
		/// The call of operation, in the form of proSimSOAP.buildCheckWS, with one string parameter
		/// for each name and value pair given.
		/// </summary>
		internal static string buildCall(string operation, params string[] namesAndValues)
		{
			StringBuilder call = new StringBuilder ("<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns1:" + operation + " xmlns:ns1=\"http://tempuri.org\"><__numeric_0>");
			for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
				call.Append ("<" + namesAndValues [i] + " xsi:type=\"xsd:string\">" + SecurityElement.Escape (namesAndValues [i + 1]) + "</" + namesAndValues [i] + ">");
			call.Append ("</__numeric_0></ns1:" + operation + "></SOAP-ENV:Body></SOAP-ENV:Envelope>");
			return call.ToString ();
		}

		/// <summary>
		/// Posts xml to url with the SOAPAction header and returns the answer's body. A WebException
		/// is thrown as it is, so that the callers can read its Response.
		/// </summary>
		public static string performSOAPOperation(string xml, string action, string url)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create (url);
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			request.Headers.Add ("SOAPAction", action);
			byte[] body = Encoding.UTF8.GetBytes (xml);
			using (Stream requestStream = request.GetRequestStream ())
				requestStream.Write (body, 0, body.Length);

			using (WebResponse response = request.GetResponse ())
			using (StreamReader reader = new StreamReader (response.GetResponseStream ()))
				return reader.ReadToEnd ();
		}

		public static string createPSSession(string aulaId, string serialNumber, string hwid, string exerciceBlock)
		{
			return performSOAPOperation (buildCreatePSSession (aulaId, serialNumber, hwid, exerciceBlock), "createPSSession", sessionsURL);
		}

		public static string createPSDemo(string aulaId, string serialNumber, string hwid, string beginTime)
		{
			return performSOAPOperation (buildCreatePSDemo (aulaId, serialNumber, hwid, beginTime), "createPSDemo", sessionsURL);
		}

		public static string closePSDemo(string aulaId, string endTime)
		{
			return performSOAPOperation (buildCall ("closePSDemo", "AULA_ID", aulaId, "END_TIME", endTime), "closePSDemo", sessionsURL);
		}

		/// <summary>
		/// The createPSSession call, sent here or queued by dbFunc.
		/// </summary>
		internal static string buildCreatePSSession(string aulaId, string serialNumber, string hwid, string exerciceBlock)
		{
			return buildCall ("createPSSession", "AULA_ID", aulaId, "SERIAL_NUMBER", serialNumber, "HWID", hwid, "EXERCICE_BLOCK", exerciceBlock);
		}

		/// <summary>
		/// The createPSDemo call, sent here or queued by dbFunc.
		/// </summary>
		internal static string buildCreatePSDemo(string aulaId, string serialNumber, string hwid, string beginTime)
		{
			return buildCall ("createPSDemo", "AULA_ID", aulaId, "SERIAL_NUMBER", serialNumber, "HWID", hwid, "BEGIN_TIME", beginTime);
		}

		/// <summary>
		/// The closeSession2 call that LOG.writePSSession2 and the writePSSession queue hold.
		/// </summary>
		internal static string buildCloseSession2(string aulaId, string beginTime, string endTime, string status, string serialNumber, string hwid, string token)
		{
			return buildCall ("closeSession2", "AULA_ID", aulaId, "BEGIN_TIME", beginTime, "END_TIME", endTime, "STATUS", status, "SERIAL_NUMBER", serialNumber, "HWID", hwid, "TOKEN_ID", token);
		}
	}
}
