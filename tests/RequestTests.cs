/*
 * Sends requests through proSimSOAP with no services running and checks the RETURN_CODE of each
 * reply. Logout and session begin get a reply without a service, and an operation outside the
 * mapped ones is rejected. Login fails with one code when its XSLT file is missing and with
 * another when the endpoint cannot be reached.
 */
using System.IO;
using ProSimuladorDLL;
using SMKCOM;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The simulator's requests that need no web service, with nothing listening on the endpoint.
	/// </summary>
	public class RequestTests : TestFolder
	{
		/// <summary>
		/// The fields are spliced in as raw text after the fixed serial and hardware elements, so
		/// they must already be well-formed XML; the operation name becomes the root element.
		/// </summary>
		internal static string request(string operation, string fields)
		{
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + operation + "><SERIAL_NUMBER>SIM-0001</SERIAL_NUMBER><HWID>00163E2A7B1C</HWID>" + fields + "</" + operation + ">";
		}

		internal static string login(string cpf, string bio)
		{
			return request ("LOGIN_REQUEST", "<ALUMN_CPF>" + cpf + "</ALUMN_CPF><ALUMN_BIO>" + bio + "</ALUMN_BIO>");
		}

		[Fact]
		public void LogoutIsAnsweredLocally()
		{
			Assert.Equal ("0", XML.getElement (new proSimSOAP ().sendSOAPMessage (request ("LOGOUT_REQUEST", "")), "RETURN_CODE"));
		}

		[Fact]
		public void UnmappedRequestIsNotValid()
		{
			// GRADES_REQUEST is not among the four mapped operations, yet the reply keeps its name
			// as the root.
			string reply = new proSimSOAP ().sendSOAPMessage (request ("GRADES_REQUEST", ""));
			Assert.Equal ("GRADES_REQUEST", XML.getOperation (reply));
			Assert.Equal ("789", XML.getElement (reply, "RETURN_CODE"));
		}

		[Fact]
		public void SessionBeginNeedsAClass()
		{
			string reply = new proSimSOAP ().sendSOAPMessage (request ("SESSION_BEGIN_REQUEST", "<SIMULATION_TYPE>1</SIMULATION_TYPE><SESSION_ID>1001</SESSION_ID>"));
			Assert.Equal ("0", XML.getElement (reply, "RETURN_CODE"));
			Assert.Equal ("1001", XML.getElement (reply, "SESSION_ID"));

			// A SESSION_ID of 0 gives code 7, whereas 1001 above is echoed back with 0.
			reply = new proSimSOAP ().sendSOAPMessage (request ("SESSION_BEGIN_REQUEST", "<SIMULATION_TYPE>1</SIMULATION_TYPE><SESSION_ID>0</SESSION_ID>"));
			Assert.Equal ("7", XML.getElement (reply, "RETURN_CODE"));
		}

		[Fact]
		public void LoginWithoutItsXsltFails()
		{
			// The 8 differs from the 666 below, so the missing XSLT is what gets reported.
			File.Delete (Path.Combine ("Data", "Sessions", "login.xsl"));
			Assert.Equal ("8", XML.getElement (new proSimSOAP ().sendSOAPMessage (login ("11122233344", "")), "RETURN_CODE"));
		}

		[Fact]
		public void LoginWithTheEndpointDown()
		{
			Assert.Equal ("666", XML.getElement (new proSimSOAP ().sendSOAPMessage (login ("11122233344", "")), "RETURN_CODE"));
		}
	}
}
