/*
 * Handles one XML request from a simulator and returns an XML reply. The request's operation name
 * is matched against "name=value" configuration lines to pick a service, and only login, logout,
 * session_begin and session_end go further. Some requests are answered locally. The rest are
 * turned into an outbound message by an XSLT named after the service, posted to the configured
 * endpoint, and the reply is turned back by a "Result" stylesheet. Local records are kept by
 * writing an XML file under Data\Prosimulador and then calling WMI.dbFunc with the same operation
 * name. checkWS decides between online SOAP calls and offline file records. Fields hwid,
 * operationID and demoFlag persist on the instance between calls, so session_end depends on what
 * an earlier session_begin left.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;
using System.IO.Ports;
using SMKCOM;




namespace ProSimuladorDLL
{
	public class proSimSOAP{

		ConfigValues cfg;
		/// <summary>
		/// serialNumber and hwid are reused by later log and session calls. hwid is refreshed only
		/// by login and session_begin requests, so a session_end writes whatever HWID the last of
		/// those carried.
		/// </summary>
		private string serviceName,serialNumber,hwid,operationID,exerciceType;
		/// <summary>
		/// Set by session_begin (true when SIMULATION_TYPE is "5") and read by a later session_end
		/// on the same instance to decide whether the session is a demo.
		/// </summary>
		private bool demoFlag;
		/// <summary>
		/// Written only by getToken.
		/// </summary>
		private string myToken;
		/// <summary>
		/// Refilled from getVersionDLL on every sendSOAPMessage call and used only in trace log
		/// labels.
		/// </summary>
		private string numVersion = "";
		/// <summary>
		/// A new LOG is created on every sendSOAPMessage call, so nothing logged is shared across
		/// requests through this field.
		/// </summary>
		private LOG myLog;

		/// <summary>
		/// Error replies reuse the request's operation name as root element. Their RETURN_CODE
		/// values are 789 (service not handled), 8 (outbound XSLT failed), 51 (COD_RETURN not
		/// numeric), 666 (network failure with no HTTP response), and 400, 500, 404 or the status
		/// name for HTTP errors. If the data directory is missing, nothing is processed and an
		/// empty string is returned.
		/// </summary>
		public string sendSOAPMessage(string message){
			myLog = new LOG();

			string retXML = string.Empty;
			int errorFuncCode = 0;

			//Cargamos el archivo de configuración
			cfg = new ConfigValues();
			cfg.readConfigFile(cfg.getConfigFile());

			cfg.getCPF();

			//Comprobamos la ruta de ini
			if (cfg.getConfigFile() != "") {
				// readConfigFile returns SMK_INI_NOT_FOUND when the settings file is missing.
				int readResult=cfg.readConfigFile(cfg.getConfigFile());
				// A missing settings file is only reported on the console. Processing continues
				// with whatever values ConfigValues holds.
				if(readResult==(int)ErrorNum.SMK_INI_NOT_FOUND){
					Console.WriteLine("El directorio de datos del .ini no es correcto: "+cfg.getDataDir());				
				}
			}

			//Comprobamos la ruta de los datos
			string[] aulaIds = new string[0];
			string[] exerciceBlocks = new string[0];
			string hwid_OL = String.Empty;

			numVersion = getVersionDLL();

			// When this test fails, the whole request is skipped and retXML is returned still
			// empty.
			if (!Directory.Exists (cfg.getDataDir ())) {
				Console.WriteLine ("El directorio de datos del .ini no es correcto: " + cfg.getDataDir ());
			} else {
			

			// The operation name is both the lookup key into the configuration lines and the root
			// element name of every error reply built below.
			string serviceNameRequest = XML.getOperation (message);
			serialNumber = XML.getElement (message, "SERIAL_NUMBER");
			//Si el modo es online, el TOKEN que enviaremos vendrá vacío.
			if (cfg.getOffline () == "false") {
				// message is passed by ref, so every later transform and trace log uses the text
				// with this element inserted.
				XML.insertElement (ref message, "TOKEN_ID", "");
			}

			//De la configuración adquirimos el destino de nuestro mensaje
			serviceName = "";
			// For example, a request whose operation is "X" and a line "X=login" give serviceName
			// "login". The loop does not stop at a match, so if several lines match, the last one
			// wins.
			foreach (string linea in cfg.getVariables()) {
				string[] mivar = linea.Split (new char[]{ '=' });
				// serviceName is only assigned on a match. If no "name=value" line matches, it stays
				// empty and the request gets code 789.
				if (mivar [0] == serviceNameRequest) {
					serviceName = mivar [1];
				}
			}

			// The log file name carries the service name. An unmatched request therefore logs to
			// "ProsimuladorDLL_.log".
			myLog.setLogFile (@"Data\\ProSimulador\\ProsimuladorDLL_" + serviceName + ".log");
			myLog.openLogFile(false);

			// Logout is answered with a fixed success reply, and no request is sent anywhere.
			if (serviceName == "logout") {
				retXML="<?xml version=\"1.0\" encoding=\"utf-8\"?><LOGOUT_REQUEST><RETURN_CODE>0</RETURN_CODE><RETURN_MESSAGE>logout realizado correctamente</RETURN_MESSAGE></LOGOUT_REQUEST>";
				return retXML;
			}

			if (serviceName == "login") {
				hwid = XML.getElement (message, "HWID");
				myLog.writeToLog("hwid >> "+hwid);

				// hwid_OL keeps its own copy of HWID for the offline createPSSession file written
				// near the end.
				hwid_OL = XML.getElement (message, "HWID");
				myLog.writeToLog("hwidOL >> "+hwid_OL);
			}

			// Trace failures are caught so that logging problems never stop the request.
			try {
				if (cfg.getTrace () == "true") {
					LOG.sendLog (serialNumber, hwid, "Versión: "+numVersion+" ["+serviceName+"].Net - Simulador a dll", message, "", "webservice");
				}

				myLog.writeToLog(message);
			} catch (Exception e) {
				Console.WriteLine("Envio de log original:" + e.Message);
			}

			if (serviceName == "login") {
				// errorFuncCode marks a handled service. Only login, session_begin and session_end
				// set it, so any other matched name reaches the 789 reply at the outbound
				// transform.
				errorFuncCode=1;

				string alumnBio=XML.getElement(message, "ALUMN_BIO");
				string alumnCPF=XML.getElement(message, "ALUMN_CPF");

				// A login with neither ALUMN_BIO nor ALUMN_CPF is served entirely from the local
				// store. It takes the next aula, opens a session for it, transforms the local
				// response with loginResult.xsl and returns without calling the configured
				// endpoint.
				if (alumnBio == "" && alumnCPF == "") {

					//Buscamos aula
					WMI nextAulaObjWMI = new WMI ();
					string[] nextAulaFuncWMI = new string[]{ "nextAulaPS"};
					// dbFunc is expected to produce nextAulaPSResponse.xml, which the next lines
					// read. The call must therefore come first.
					nextAulaObjWMI.dbFunc (nextAulaFuncWMI);

					string path = @".\Data\Prosimulador\nextAulaPSResponse.xml";
					System.IO.StreamReader responseReader = new System.IO.StreamReader (path);
					string allText = responseReader.ReadToEnd ();
					responseReader.Close ();
					myLog.writeToLog( "serverResponseLoginB\n"+allText);

					string aulaID = XML.getElement (allText, "AULA_ID");
					if (aulaID != "") {
						string exerciceBlock = XML.getElement (allText, "EXERCICE_BLOCK");

						// checkWS makes a live probe call. If it succeeds, the session is created
						// through SOAP. Otherwise the same data is written to createPSSession.xml
						// for the local store to pick up.
						if (checkWS() == 1)
							SOAP.createPSSession (aulaID, serialNumber, hwid, exerciceBlock);

						else{
							XmlTextWriter writer = new XmlTextWriter (".\\Data\\Prosimulador\\" + "createPSSession" + ".xml", System.Text.Encoding.UTF8);
							writer.Formatting = Formatting.Indented;
							writer.WriteStartDocument ();
							writer.WriteStartElement ("createPSSession");
							writer.WriteElementString ("SERIAL_NUMBER", serialNumber);
							writer.WriteElementString ("HWID", hwid);
							writer.WriteElementString ("AULA_ID", aulaID);
							writer.WriteElementString ("EXERCICE_BLOCK", exerciceBlock);
							writer.WriteEndElement ();
							writer.WriteEndDocument ();
							writer.Flush ();
							writer.Close ();

							WMI dbObjWMI = new WMI();
							string[] dbFuncWMI = new string[]{ "createPSSession"};
							dbObjWMI.dbFunc (dbFuncWMI);
						}
					}

					// The response file is removed so that the next login cannot read a stale
					// aula.
					if (System.IO.File.Exists (path))
						System.IO.File.Delete (path);

					try {
						// With data directory "C:\d" and service "login", this is
						// "C:\d\loginResult.xsl".
						string xsltFile = cfg.getDataDir() + @"\"+ serviceName + "Result.xsl";

						retXML = XML.buildSOAPMessage(allText, xsltFile, "utf-8");
						if (cfg.getTrace () == "true") {
							LOG.sendLog (serialNumber, hwid, "Versión: "+numVersion+" ["+serviceName+"].Net - dll a Simulador", retXML, "", "webservice");
						}

						
					} catch (Exception e) {
						Console.WriteLine ("Error log respuesta transformada" + e.Message);
					}
					myLog.writeToLog("SOAPResponseLoginB\n" + retXML);
					myLog.closeLog ();
					return retXML;

				}
			}

			// session_begin has three outcomes. A demo gets a generated id and continues to the
			// web service. A non-demo with a usable SESSION_ID marks the aula as status 1 locally
			// and returns code 0. A non-demo without one returns code 7.
			if (serviceName == "session_begin") {

				errorFuncCode=1;

				string simulationType = XML.getElement (message, "SIMULATION_TYPE");
				hwid = XML.getElement (message, "HWID");

				if (simulationType == "5") {
					demoFlag = true;
					// "mmssffff" gives minutes, seconds and four fraction digits. At 12:34:56.7891
					// the id is "DEMO_34567891". The session_begin cases below overwrite it with a
					// fresh timestamp.
					operationID="DEMO_"+ string.Format ("{0:mmssffff}", DateTime.Now);
				} else {
					demoFlag = false;
					operationID = XML.getElement (message, "SESSION_ID");


					// Both "0" and an empty SESSION_ID mean there is no aula, which gives the code
					// 7 reply.
					if (operationID != "0" && operationID!="") {
						XmlTextWriter writer = new XmlTextWriter (".\\Data\\Prosimulador\\" + "updateStatusAulaPS" + ".xml", System.Text.Encoding.UTF8);
						writer.Formatting = Formatting.Indented;
						writer.WriteStartDocument ();
						writer.WriteStartElement ("updateStatusAulaPS");
						writer.WriteElementString ("AULA_ID", operationID);
						writer.WriteElementString ("STATUS", "1");
						writer.WriteEndElement ();
						writer.WriteEndDocument ();
						writer.Flush ();
						writer.Close ();


						WMI dbObjWMI = new WMI ();
						string[] dbFuncWMI = new string[]{ "updateStatusAulaPS" };
						dbObjWMI.dbFunc (dbFuncWMI);
						
						// The reply echoes the SESSION_ID received, so the simulator keeps using
						// its own id.
						retXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SESSION_BEGIN_RESPONSE><RETURN_CODE>0</RETURN_CODE><RETURN_MESSAGE>Mensaje OK</RETURN_MESSAGE><SESSION_ID>" + operationID + "</SESSION_ID></SESSION_BEGIN_RESPONSE>";
					} else {
						retXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SESSION_BEGIN_RESPONSE><RETURN_CODE>7</RETURN_CODE><RETURN_MESSAGE>No existe un id de aula</RETURN_MESSAGE></SESSION_BEGIN_RESPONSE>";
					}

					try {
						if (cfg.getTrace () == "true") {
							LOG.sendLog (serialNumber, hwid, "Versión: "+numVersion+" ["+serviceName+"].Net - dll a Simulador", retXML, "", "webservice");
						}
						myLog.writeToLog(retXML);
					} catch (Exception e) {
						Console.WriteLine ("Envio de log session_begin:" + e.Message);
					}
					return retXML;
				}
			}

			if (serviceName == "session_end") {

				errorFuncCode=1;

				string endTime;

				// A demo session_end returns code 0 without sending the session. closePSDemo's
				// WebException is caught so that the reply is still returned.
				if (demoFlag) {
					retXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SESSION_END_RESPONSE><RETURN_CODE>0</RETURN_CODE><RETURN_MESSAGE>Session end no enviado por ser modo demo.</RETURN_MESSAGE></SESSION_END_RESPONSE>";
					if (cfg.getTrace () == "true") {
						LOG.sendLog (serialNumber, hwid, "Versión: " + numVersion + " [" + serviceName + "] - dll a Simulador", retXML, "", "webservice");
					}
					endTime = string.Format ("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
					try {
						SOAP.closePSDemo (operationID, endTime);
					} catch (System.Net.WebException e) {
						Console.WriteLine ("Error closePSDemo: " + e.Message);
					}
					myLog.writeToLog (retXML);
					return retXML;
				}

				//Si la operacion es online hay que buscar el operation ID
				operationID = XML.getElement (message, "SESSION_ID");
				string simStatus = XML.getElement (message, "STATUS");

				// A non-demo session_end first records status 2 and the simulator's STATUS
				// locally. It then continues to the web service call.
				XmlTextWriter writer = new XmlTextWriter (".\\Data\\Prosimulador\\" + "updateStatusAulaPS" + ".xml", System.Text.Encoding.UTF8);
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument ();
				writer.WriteStartElement ("updateStatusAulaPS");
				writer.WriteElementString ("AULA_ID", operationID);
				writer.WriteElementString ("STATUS", "2");
				writer.WriteElementString ("STATUS_SIM", simStatus);
				writer.WriteEndElement ();
				writer.WriteEndDocument ();
				writer.Flush ();
				writer.Close ();


				WMI dbObjWMI = new WMI ();
				string[] dbFuncWMI = new string[]{ "updateStatusAulaPS" };
				dbObjWMI.dbFunc (dbFuncWMI);

			}

			string xmlOut = string.Empty;
			try {

				if (errorFuncCode == 0) {
					return "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>789</RETURN_CODE><RETURN_MESSAGE>Service name no válido.</RETURN_MESSAGE></" + serviceNameRequest + ">";
				}

				//Transformacion a la salida
				string xsltFileOut = cfg.getDataDir () + @"\" + serviceName + ".xsl";

				// The outbound stylesheet is the service name plus ".xsl", e.g. "session_end.xsl",
				// in the data directory.
				xmlOut = XML.buildSOAPMessage (message, xsltFileOut, "utf-8");
				myLog.writeToLog("xmlOut\n" + xmlOut);
				if (serviceName == "session_end") {
					myLog.writeToLog( "<< Guardamos en sqlite la sesión [obsoleto] >>");
					myLog.writeToLog( "<< Sesión guardarda correctamente en sqlite>>");
				}
				System.Console.WriteLine ("xmlOut\n" + xmlOut);

			} catch (Exception xsltException) {
				Console.WriteLine ("Error " + xsltException.Message + "\n" + xsltException.StackTrace);
				return "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>8</RETURN_CODE><RETURN_MESSAGE>Error en el parsing XSLT</RETURN_MESSAGE></" + serviceNameRequest + ">";
			}

			try {
				if (cfg.getTrace () == "true") {
					LOG.sendLog (serialNumber, hwid, "Versión: "+numVersion+" ["+serviceName+"].Net - dll a WebService", xmlOut, "", "webservice");
				}
			} catch (Exception e) {
				Console.WriteLine("Envio de log respuesta:" + e.Message);
			}


			string serverResponse=string.Empty;
			try {
				myLog.writeToLog("LLAMO AL WS "+cfg.getEndPoint());
				// The SOAP action is fixed. The endpoint comes from configuration.
				serverResponse = SOAP.performSOAPOperation (xmlOut, "ISimulador/ExecuteTransaction", cfg.getEndPoint ());
				myLog.writeToLog("serverResponse\n" + serverResponse);

				string retCode = XML.getElement (serverResponse, "COD_RETURN");

				Console.WriteLine("serverResponse\n" + serverResponse);
				int numberErr = 0;
				// Only parsability is checked here. "00" parses to 0 and goes on, while "" or "OK"
				// returns code 51. A non-zero numeric code also goes on to the reply transform.
				if (int.TryParse(retCode, out numberErr)) {
					Console.WriteLine("numberErr now = {0}", numberErr);

					if (cfg.getTrace () == "true") {
						LOG.sendLog (serialNumber, hwid, "Versión: "+numVersion+" [" + serviceName + "].Net - WebService a dll", serverResponse, "", "webservice");
					}
					myLog.writeToLog(serverResponse);
					if ((serviceName == "session_end") ) {
						myLog.writeToLog( "<< Borramos de sqlite la sesión [Obsoleta]>>");
						myLog.writeToLog( "<< Sesión borrada correctamente de sqlite [Obsoleta]>>");
					}
				} else {
					Console.WriteLine("retCode is not a number: "+retCode);
					return "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>51</RETURN_CODE><RETURN_MESSAGE>Valor de retorno no numérico.</RETURN_MESSAGE></" + serviceNameRequest + ">";
				}

			} catch (System.Net.WebException we) {

				//Si EL END_SESSION
				if (serviceName != "session_end") {

					// A WebException with no Response, such as a failed connection, has no status
					// code to report, so its message goes out with code 666.
					if (we.Response == null) {
						return "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>666</RETURN_CODE><RETURN_MESSAGE>" + we.Message + "</RETURN_MESSAGE></" + serviceNameRequest + ">";
					}
					using (WebResponse response = we.Response) {
						HttpWebResponse httpResponse = (HttpWebResponse)response;

						// The error body is read and discarded. Only the status code shapes the
						// reply.
						using (Stream data = response.GetResponseStream ()) {
							using (var reader = new StreamReader (data)) {
								reader.ReadToEnd ();
							}
						}
						switch (httpResponse.StatusCode) {

						case HttpStatusCode.BadRequest:
							retXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>400</RETURN_CODE><RETURN_MESSAGE>Request mal construido</RETURN_MESSAGE></" + serviceNameRequest + ">";
							break;
						case HttpStatusCode.InternalServerError:
							retXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>500</RETURN_CODE><RETURN_MESSAGE>Error interno del servidor</RETURN_MESSAGE></" + serviceNameRequest + ">";
							break;
						case HttpStatusCode.NotFound:
							retXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>404</RETURN_CODE><RETURN_MESSAGE>No se encontro el servicio</RETURN_MESSAGE></" + serviceNameRequest + ">";
							break;
						default:
							// The default case puts the enum name in RETURN_CODE. For example,
							// HTTP 503 yields "ServiceUnavailable", not a number.
							retXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>" + httpResponse.StatusCode.ToString () + "</RETURN_CODE><RETURN_MESSAGE>Error en el webservice:" + httpResponse.StatusDescription + "</RETURN_MESSAGE></" + serviceNameRequest + ">";
							break;
						}
						myLog.writeToLog("Excepción\n" + we.Message + "\n" + we.StackTrace);
						myLog.writeToLog("SOAPResponse\n" + retXML);
						myLog.closeLog ();
						return retXML;
					}
				} else {

					// For session_end, any WebException from the service is reported to the
					// simulator as success with code 00, and the session is stored locally below.
					retXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>00</RETURN_CODE><RETURN_MESSAGE>Operación realizada con éxito</RETURN_MESSAGE></" + serviceNameRequest + ">";
				}

			}

			if (serviceName == "login") {

				string retCode = XML.getElement (serverResponse, "COD_RETURN");
				// This is a string comparison, so only exactly "00" counts as success. Any other
				// login code leaves operationID at "0".
				if (retCode == "00") {
					//Comprobamos si existe aula de psico
					string nodoLesson = XML.getElement (serverResponse, "LESSON");
					Console.WriteLine ("nodoLesson\n" + nodoLesson);
					myLog.writeToLog( "nodoLesson\n" + nodoLesson);
					// When a LESSON is present, the response is enriched with SERIAL_NUMBER and
					// HWID and saved for insertAulasPS. LESSON is then rebuilt to carry only the
					// instructor, the first aula and the next exercise block.
					if (nodoLesson != "false") {
						try {
							string[] nodeId = XML.getAllElements (serverResponse, "AULA_ID");
							Console.WriteLine ("num aula-id: " + nodeId.Length);
							myLog.writeToLog( "num aula-id: " + nodeId.Length);
							if (nodeId.Length != 0) {

								string[] ExBlockArray = XML.getAllElements (serverResponse, "EXERCICE_BLOCK");

								string assignedInstructorCPF = XML.getElement (serverResponse, "ASSIGNED_INSTRUCTOR_CPF");
								string assignedInstructorName = XML.getElement (serverResponse, "ASSIGNED_INSTRUCTOR_NAME");
								XmlDocument doc = new XmlDocument ();
								doc.LoadXml (serverResponse);

								Console.WriteLine ("Antes de /PROSIMULADOR");
								myLog.writeToLog("Antes de /PROSIMULADOR");
								XmlNode root = doc.SelectSingleNode ("//PROSIMULADOR");

								Console.WriteLine ("Creo el nodo SERIAL_NUMBER");
								myLog.writeToLog("Creo el nodo SERIAL_NUMBER");

								XmlElement serialNumberElement = doc.CreateElement ("SERIAL_NUMBER");
								serialNumberElement.InnerText = serialNumber;
								Console.WriteLine ("nodoSN\n" + serialNumber);
								myLog.writeToLog("nodoSN\n" + serialNumber);
								root.AppendChild (serialNumberElement);

								Console.WriteLine ("Creo el nodo HWID");
								myLog.writeToLog("Creo el nodo HWID");
								XmlElement hwidElement = doc.CreateElement ("HWID");
								hwidElement.InnerText = hwid;
								root.AppendChild (hwidElement);

								// This snapshot is taken before LESSON is rebuilt. The file handed
								// to insertAulasPS therefore still holds every aula the service
								// returned.
								serverResponse = doc.OuterXml;

								StreamWriter writer = File.CreateText (@".\Data\Prosimulador\aulasPSRequest.xml");
								writer.WriteLine (serverResponse);
								writer.Close ();

								WMI dbObjWMI = new WMI ();
								string[] dbFuncWMI = new string[]{ "insertAulasPS" };
								dbObjWMI.dbFunc (dbFuncWMI);

								//ELIMINAMOS EL NODO LESSON
								XmlNode nodeLesson = doc.SelectSingleNode ("//PROSIMULADOR/LESSON");
								nodeLesson.ParentNode.RemoveChild (nodeLesson);
								Console.WriteLine ("Creo el nodo LESSON...");

								XmlElement lessonElement = doc.CreateElement ("LESSON");

								XmlElement instructorCPFElement = doc.CreateElement ("ASSIGNED_INSTRUCTOR_CPF");
								instructorCPFElement.InnerText = assignedInstructorCPF;
								lessonElement.AppendChild (instructorCPFElement);

								XmlElement instructorNameElement = doc.CreateElement ("ASSIGNED_INSTRUCTOR_NAME");
								instructorNameElement.InnerText = assignedInstructorName;
								lessonElement.AppendChild (instructorNameElement);

								XmlElement lectureConfigElement = doc.CreateElement ("LECTURE_CONFIG");
								XmlElement aulaIdElement = doc.CreateElement ("AULA_ID");
								aulaIdElement.InnerText = nodeId [0];
								lectureConfigElement.AppendChild (aulaIdElement);

								XmlElement exerciceBlockElement = doc.CreateElement ("EXERCICE_BLOCK");
								exerciceBlockElement.InnerText = ExBlockArray [0];
								lectureConfigElement.AppendChild (exerciceBlockElement);

								XmlElement nextAulaElement = doc.CreateElement ("NEXT_AULA");
								// For blocks ["A","B","C"], EXERCICE_BLOCK is "A" and NEXT_AULA is
								// "B". With one block, NEXT_AULA is empty.
								nextAulaElement.InnerText = ExBlockArray.Length > 1 ? ExBlockArray [1] : "";
								lectureConfigElement.AppendChild (nextAulaElement);

								lessonElement.AppendChild (lectureConfigElement);
								root.AppendChild (lessonElement);



								serverResponse = doc.OuterXml;

								Console.WriteLine ("serverResponseDefinitivo\n" + serverResponse);
							}
						} catch (Exception exLog) {
							myLog.writeToLog("Error log respuesta transformada" + exLog.Message);
							myLog.closeLog ();
							Console.WriteLine ("Error log respuesta transformada" + exLog.Message);
						}
					}
					// These arrays are read from serverResponse as it now stands, rebuilt or not.
					// They drive the session creation further down, which pairs them by index.
					aulaIds = XML.getAllElements (serverResponse, "AULA_ID");
					exerciceBlocks = XML.getAllElements (serverResponse, "EXERCICE_BLOCK");

					// A first AULA_ID of "false" means no aula is assigned, and operationID
					// becomes "0".
					if (aulaIds [0] == "false") {
						operationID = "0";
					} else {
						// The loop leaves the last pair in operationID and exerciceType. For
						// example, ids ["11","12"] leave operationID "12".
						for (int i = 0; i < aulaIds.Length; i++) {
							operationID = aulaIds [i];
							exerciceType = exerciceBlocks [i];
						}
					}
				} else {
					operationID = "0";
				}
			}

			try {
				string xsltFile = cfg.getDataDir() + @"\"+ serviceName + "Result.xsl";

				// The reply stylesheet is the service name plus "Result.xsl". If the transform
				// throws, retXML keeps its earlier value.
				retXML = XML.buildSOAPMessage(serverResponse, xsltFile, "utf-8");
				if (cfg.getTrace () == "true") {
					LOG.sendLog (serialNumber, hwid, "Versión: "+numVersion+" ["+serviceName+"].Net - dll a Simulador", retXML, "", "webservice");
				}
			} catch (Exception e) {
				Console.WriteLine("Error log respuesta transformada" + e.Message);
			}

			// A second live probe chooses how the session is recorded. Online, login and demo
			// sessions go through SOAP, and session_end checks the local store first. Offline,
			// everything is written to files for dbFunc.
			if (checkWS () == 1) {
				myLog.writeToLog("Hay conexión a internet...");

				try {
					switch (serviceName) {

					case "login":
						for (int i = 0; i < aulaIds.Length; i++) {
							// Entries that are "false" or empty are skipped, so aulaIds and
							// exerciceBlocks must line up by index.
							if (aulaIds [i] != "false" && !String.IsNullOrEmpty (aulaIds [i])) {
								SOAP.createPSSession (aulaIds [i], serialNumber, hwid, exerciceBlocks [i]);
								myLog.writeToLog( "<< Guardamos en sqlite la sesión [obsoleto] >>");
								myLog.writeToLog( "<< Sesión guardarda correctamente en sqlite [obsoleto] >>");
							}
						}
						break;

					case "session_begin":
						if (demoFlag) {
							string hora1 = string.Format ("{0:mmssffff}", DateTime.Now);
							string hora2 = string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
							operationID = "DEMO_" + hora1;
							// The demo start time uses the "yyyy-MM-dd HH:mm:ss" format, the same
							// as the demo close time in session_end.
							SOAP.createPSDemo (operationID, serialNumber, hwid, hora2);
						}
						break;

					case "session_end":
						operationID = XML.getElement (message, "SESSION_ID");
						myLog.writeToLog( ">>>>>>>>>>>>>>>> OPERATION ID: "+operationID);
						if (operationID != "false" && !String.IsNullOrEmpty(operationID)) {
							string beginTime=XML.getElement(message, "BEGIN_TIME");
							string endTime=XML.getElement(message, "END_TIME");
							string status=XML.getElement(message,"STATUS");

							XmlTextWriter writer = new XmlTextWriter (".\\Data\\Prosimulador\\" + "compSessionPSSocrates" + ".xml", System.Text.Encoding.UTF8);
							writer.Formatting = Formatting.Indented;
							writer.WriteStartDocument ();
							writer.WriteStartElement ("compSessionPSSocrates");
							writer.WriteElementString ("AULA_ID", operationID);
							writer.WriteEndElement ();
							writer.WriteEndDocument ();
							writer.Flush ();
							writer.Close ();

							WMI dbObjWMI = new WMI ();
							string[] dbFuncWMI = new string[]{ "compSessionPSSocrates" };
							// dbFunc is expected to write responseCompSessionPSSocrates.xml, which
							// is read next. Its EXISTE_AULA value picks the storage path.
							dbObjWMI.dbFunc (dbFuncWMI);

							string pathRes = @".\Data\Prosimulador\responseCompSessionPSSocrates.xml";
							System.IO.StreamReader response = new System.IO.StreamReader (pathRes);
							string allText = response.ReadToEnd ();
							response.Close ();

							string existAula = XML.getElement (allText, "EXISTE_AULA");
							// "S" means the aula exists locally, so the session goes through
							// writePSSession. Any other value sends it through LOG.writePSSession2
							// with an empty last argument.
							if (existAula == "S") {
								XmlTextWriter writer2 = new XmlTextWriter (".\\Data\\Prosimulador\\" + "writePSSession" + ".xml", System.Text.Encoding.UTF8);
								writer2.Formatting = Formatting.Indented;
								writer2.WriteStartDocument ();
								writer2.WriteStartElement ("writePSSession");
								writer2.WriteElementString ("AULA_ID", operationID);
								writer2.WriteElementString ("BEGIN_TIME", beginTime);
								writer2.WriteElementString ("END_TIME", endTime);
								writer2.WriteElementString ("STATUS", status);
								writer2.WriteElementString ("SERIAL_NUMBER", serialNumber);
								writer2.WriteElementString ("HWID", hwid);
								writer2.WriteEndElement ();
								writer2.WriteEndDocument ();
								writer2.Flush ();
								writer2.Close ();

								WMI dbObjWMI2 = new WMI ();
								string[] dbFuncWMI2 = new string[]{ "writePSSession" };
								dbObjWMI2.dbFunc (dbFuncWMI2);
							} else {
								LOG.writePSSession2(operationID, beginTime, endTime, status, serialNumber, hwid, "");
							}
						}
						
						break;
					default:
						break;
					}
				} catch(System.Net.WebException webException){

					// As in the main call, a missing response gives code 666. With a response, its
					// body is printed and the already transformed retXML is returned.
					if (webException.Response == null) {
						return "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + serviceNameRequest + "><RETURN_CODE>666</RETURN_CODE><RETURN_MESSAGE>" + webException.Message + "</RETURN_MESSAGE></" + serviceNameRequest + ">";
					}
					using (WebResponse response = webException.Response) {
						HttpWebResponse httpResponse = (HttpWebResponse)response;

						using (Stream data = response.GetResponseStream()) {
							using (var reader = new StreamReader (data)) {
								string text = reader.ReadToEnd ();
								Console.WriteLine ("Response del servidor:" + text);
							}
						}
						return retXML;
					}
				}
			} else {
				myLog.writeToLog("No hay conexión a internet...");
				myLog.writeToLog( "serviceName: "+serviceName);
				switch (serviceName) {

				case "login":
					// Offline login collects every usable aula into one createPSSession.xml.
					// SERIAL_NUMBER and HWID are written only when the first aula is usable,
					// followed by one AULA_ID/EXERCICE_BLOCK pair per usable entry.
					XmlTextWriter writer = new XmlTextWriter (".\\Data\\Prosimulador\\" + "createPSSession" + ".xml", System.Text.Encoding.UTF8);
					writer.Formatting = Formatting.Indented;
					writer.WriteStartDocument ();
					writer.WriteStartElement ("createPSSession");
					if (aulaIds.Length > 0 && aulaIds[0]!="false" && !String.IsNullOrEmpty (aulaIds[0])){
					writer.WriteElementString ("SERIAL_NUMBER", serialNumber);
					writer.WriteElementString ("HWID", hwid_OL);
					}
					myLog.writeToLog("HWIDOL >> " + hwid_OL);
					if (hwid_OL == ""){					
						hwid_OL=XML.getElement (message, "HWID");
					}
					for (int i = 0; i < aulaIds.Length; i++) {
						if (aulaIds [i] != "false" && !String.IsNullOrEmpty (aulaIds [i])) {
							writer.WriteElementString ("AULA_ID", aulaIds [i]);
							writer.WriteElementString ("EXERCICE_BLOCK", exerciceBlocks [i]);
						}
					}
					writer.WriteEndElement ();
					writer.WriteEndDocument ();
					writer.Flush ();
					writer.Close ();

					WMI dbObjWMI = new WMI ();
					string[] dbFuncWMI = new string[]{ "createPSSession" };
					dbObjWMI.dbFunc (dbFuncWMI);

					break;

				case "session_begin":
					if (demoFlag) {
						string hora1 = string.Format ("{0:mmssffff}", DateTime.Now);
						string hora2 = string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
						operationID = "DEMO_" + hora1;

						// Offline demo start records the new id, SERIAL_NUMBER, HWID and start
						// time in createPSDemo.xml.
						XmlTextWriter writer2 = new XmlTextWriter (".\\Data\\Prosimulador\\" + "createPSDemo" + ".xml", System.Text.Encoding.UTF8);
						writer2.Formatting = Formatting.Indented;
						writer2.WriteStartDocument ();
						writer2.WriteStartElement ("createPSDemo");
						writer2.WriteElementString ("AULA_ID", operationID);
						writer2.WriteElementString ("SERIAL_NUMBER", serialNumber);
						writer2.WriteElementString ("HWID", hwid);
						writer2.WriteElementString ("BEGIN_TIME", hora2);
						writer2.WriteEndElement ();
						writer2.WriteEndDocument ();
						writer2.Flush ();
						writer2.Close ();

						WMI dbObjWMI2 = new WMI ();
						string[] dbFuncWMI2 = new string[]{ "createPSDemo" };
						dbObjWMI2.dbFunc (dbFuncWMI2);
					}
					break;

				case "session_end":
					operationID = XML.getElement (message, "SESSION_ID");
					myLog.writeToLog( ">>>>>>>>>>>>>>>> OPERATION ID: "+operationID);
					if (operationID != "false" && !String.IsNullOrEmpty (operationID)) {
						string beginTime=XML.getElement(message, "BEGIN_TIME");
						string endTime=XML.getElement(message, "END_TIME");
						string status=XML.getElement(message,"STATUS");

						// Offline session_end always goes through writePSSession. It skips the
						// EXISTE_AULA check that the online path makes.
						XmlTextWriter writer3 = new XmlTextWriter (".\\Data\\Prosimulador\\" + "writePSSession" + ".xml", System.Text.Encoding.UTF8);
						writer3.Formatting = Formatting.Indented;
						writer3.WriteStartDocument ();
						writer3.WriteStartElement ("writePSSession");
						writer3.WriteElementString ("AULA_ID", operationID);
						writer3.WriteElementString ("BEGIN_TIME", beginTime);
						writer3.WriteElementString ("END_TIME", endTime);
						writer3.WriteElementString ("STATUS", status);
						writer3.WriteElementString ("SERIAL_NUMBER", serialNumber);
						writer3.WriteElementString ("HWID", hwid);
						writer3.WriteEndElement ();
						writer3.WriteEndDocument ();
						writer3.Flush ();
						writer3.Close ();

						WMI dbObjWMI3 = new WMI ();
						string[] dbFuncWMI3 = new string[]{ "writePSSession" };
						dbObjWMI3.dbFunc (dbFuncWMI3);
					}
					break;
				default:
					break;
				}

			}
			myLog.writeToLog(retXML);
			myLog.closeLog ();
			}
			return retXML;
		}


		/// <summary>
		/// Returns 1 when the probe request completes without throwing and 0 on any exception. The
		/// response content is printed but not checked. It loads configuration itself when cfg is
		/// still null, so it can run before sendSOAPMessage.
		/// </summary>
		public int checkWS(){
			try{
				if (cfg == null) {
					cfg = new ConfigValues ();
					cfg.readConfigFile (cfg.getConfigFile ());
				}
			
				string url = "http://ws-check.example/ws/index.php";
				string xsltfile = cfg.getDataDir()+@"\"+ "checkWS.xsl";

				// The fixed envelope from buildCheckWS is passed through checkWS.xsl from the data
				// directory before sending.
				string check = XML.buildSOAPMessage(buildCheckWS(), xsltfile, "utf-8");
				Console.WriteLine("checkWS\n" + check);
				string serverResponse = SOAP.performSOAPOperation (check, "checkWSSoc", url);
				Console.WriteLine("SOAPResponseWS\n" + serverResponse);
			return 1;
			}
			catch (Exception e) {
				Console.WriteLine("Error checkWS: " + e.Message + "\n" + e.StackTrace);
			return 0;			
			}
		}
		/// <summary>
		/// Returns a fixed SOAP envelope for the checkWSSoc call. It takes no input, so every probe
		/// sends the same body.
		/// </summary>
		public static string buildCheckWS(){

			return "<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body><ns3715:checkWSSoc xmlns:ns3715=\"http://tempuri.org\"><__numeric_0><KEY xsi:type=\"xsd:string\">0123456789</KEY></__numeric_0></ns3715:checkWSSoc></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		}



		/// <summary>
		/// Builds a SESSION_STATUS_REQUEST with transaction type 2 and STATUS 4, stamped with the
		/// current time as yyyyMMddHHmm. File.CreateText replaces any existing file at fileName.
		/// </summary>
		private void writeSSNFile(string sessionID, string simulatorID, string fileName){
			//Montamos la fecha actual
			DateTime yourDateTime = DateTime.Now;

			//Montamos el xml de la petición
			string message = "<?xml version=\"1.0\"?><SESSION_STATUS_REQUEST><ID_SIMULATOR_SERIAL_CODE>"+simulatorID+"</ID_SIMULATOR_SERIAL_CODE><ID_TRANSACTION_TYPE>2</ID_TRANSACTION_TYPE><IDENT_PARTNER>SIMULATOR_CODE_PLACEHOLDER</IDENT_PARTNER><AULA_ID>"+sessionID+"</AULA_ID><STATUS>4</STATUS><NOW>"+string.Format("{0:yyyyMMddHHmm}", yourDateTime)+"</NOW></SESSION_STATUS_REQUEST>";

				//Creamos el fichero pasándole el objeto con el texto
				StreamWriter writer = File.CreateText(fileName);
				writer.WriteLine(message);
				writer.Close();
		}

		/// <summary>
		/// File.Delete raises no error when the file itself is absent.
		/// </summary>
		private void removeSSNFile(string fileName){
			File.Delete(fileName);
		}


		/// <summary>
		/// On a WebException the empty token is returned.
		/// </summary>
		public string getToken(){
			myToken = "";
			string getKeyWithoutDate = "<?xml version=\"1.0\"?>"+
				"<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">"+
				"<soapenv:Header/>"+
				"<soapenv:Body>"+
				"<tem:GetKeyWithoutDate>"+
					"<tem:simulatorCode>SIMULATOR_CODE_PLACEHOLDER</tem:simulatorCode>"+
				"</tem:GetKeyWithoutDate>"+
				"</soapenv:Body>"+
				"</soapenv:Envelope>";

			  string response = string.Empty;

			try{
				// Only WebException is caught. Any other exception from the call, or from
				// extractToken, reaches the caller.
				response=SOAP.performSOAPOperation (getKeyWithoutDate, "ICrmService/GetKeyWithoutDate", "http://crm-service.example/CRMService/CrmService.svc");

			}catch (System.Net.WebException) {

				return myToken;
			}

			// On success the extracted token is also kept in myToken.
			myToken = XML.extractToken (response);

			return myToken;
		}

		public string getVersionDLL(){
			// A fixed version string that appears in every trace log label.
			return "1.201505071540";
		}
	}
}
