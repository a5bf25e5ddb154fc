/*
 * Reads an INI-style settings file and then moves locally queued session, log and telemetry files
 * to remote services. ConfigValues parses the file into section values and reports which sections
 * it saw. ReadSessions loads the default settings file when it is constructed, so the data
 * directory is known before any read method runs. The read methods scan either that directory or
 * .\Temp, send each matching file through SOAP, FTP or WMI.dbFunc, and delete the file once it is
 * sent. After a failed send, a file last written more than ten days ago is deleted too. Every
 * public operation returns an ErrorNum value cast to int, with SMK_OK (0) meaning success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.Threading;
using System.Net;
using System.IO;
using SMKCOM;


namespace ProSimuladorDLL
{
    /// <summary>
    /// Holds settings parsed from a file of "[section]" header lines, each followed by value lines.
    /// readConfigFile fills the fields, and checkIniFile then reports whether the required sections
    /// were present.
    /// </summary>
    public class ConfigValues
    {

        /// <summary>
        /// Parsed values; an empty string means the section has not been read yet. The getters for
        /// trace, CPF and offline rely on this to decide when to write a default.
        /// </summary>
        private String configFile = "";
        private String endPoint = "";
        private String dataDir = "";
        private String trace = "";
        private String cpf = "";

        /// <summary>
        /// variables collects every value line under [variables], while each other section keeps
        /// only the last line it was given.
        /// </summary>
        private String offline = "";
        private String host = "";
        private List<String> variables = new List<string>();

        /// <summary>
        /// Parser state: at most one of these flags is true, naming the section that the next value
        /// line belongs to.
        /// </summary>
        private Boolean isEndPoint = false;
        private Boolean isVariable = false;
        private Boolean isDataDir = false;
        private Boolean isTrace = false;
        private bool isCPF = false;
        private bool isOffline = false;
        private Boolean isHost = false;

        /// <summary>
        /// Set once the matching header appears anywhere in the file, even if no value line follows
        /// it. checkIniFile tests hasDataDir and hasEndPoint.
        /// </summary>
        private Boolean hasEndPoint = false;
        private Boolean hasDataDir = false;
        private Boolean hasVariables = false;

        /// <summary>
        /// These header-seen flags are set during parsing, but no shown method reads them.
        /// </summary>
        private Boolean hasTrace = false;
        private Boolean hasCPF = false;
        private Boolean hasOffline = false;
        private Boolean hasHost = false;


        public void setConfigFile(String fileName)
        {
            this.configFile = fileName;
        }

        /// <summary>
        /// Returns the settings path, or the relative default ".\Data\ProSimulador.ini" when none was
        /// set. The default is resolved against the current working directory.
        /// </summary>
        public String getConfigFile()
        {
            if (configFile == "")
            {
                this.configFile = @".\Data\ProSimulador.ini";
            }
            return configFile;
        }

        public void setEndPoint(String newEndPoint)
        {
            this.endPoint = newEndPoint;
        }
        public String getEndPoint ()
        {
            return endPoint;
        }

        /// <summary>
        /// If the given folder does not exist, the path is prefixed with "..\..\" without checking
        /// whether that folder exists either. For example, "Sesiones" becomes "..\..\Sesiones".
        /// </summary>
        public void setDataDir(String newDataDir)
        {
            if(!Directory.Exists(newDataDir))
            {
                newDataDir = "..\\..\\" + newDataDir;
            }
            this.dataDir = newDataDir;
        }
        public String getDataDir()
        {
            return dataDir;
        }

        public void setTrace(String newTrace)
        {
            this.trace = newTrace;
        }
        public String getTrace()
        {
            // An empty value means no [trace] section supplied one. A "[trace]" section set to
            // true is appended to Data\ProSimulador.ini, relative to the working directory and not
            // configFile. The value is then cached, so the append happens at most once per
            // instance.
            if (trace == "")
            {
                StreamWriter objWriter = System.IO.File.AppendText(@"Data\ProSimulador.ini");
                objWriter.WriteLine("");
                objWriter.WriteLine("[trace]");
                objWriter.WriteLine("true");
                objWriter.Close();
                trace = "true";
                return trace;
            }
            else
            {
                return trace;
            }
        }

        public void setCPF(String newCPF)
        {
            this.cpf = newCPF;
        }
        public String getCPF()
        {
            // Same default-on-first-read rule as getTrace: a missing value appends a "[CPF]"
            // section set to true to Data\ProSimulador.ini and caches "true".
            if (cpf == "")
            {
                StreamWriter objWriter = System.IO.File.AppendText(@"Data\ProSimulador.ini");
                objWriter.WriteLine("");
                objWriter.WriteLine("[CPF]");
                objWriter.WriteLine("true");
                objWriter.Close();
                cpf = "true";
                return cpf;
            }
            else
            {
                return cpf;
            }
        }

        public void setOffline(String newOffline)
        {
            this.offline = newOffline;
        }
        public String getOffline()
        {
            // Unlike trace and CPF, the default written and cached here is "false".
            if (offline == "")
            {
                StreamWriter objWriter = System.IO.File.AppendText(@"Data\ProSimulador.ini");
                objWriter.WriteLine("");
                objWriter.WriteLine("[offline]");
                objWriter.WriteLine("false");
                objWriter.Close();
                offline = "false";
                return offline;
            }
            else
            {
                return offline;
            }
        }

        public void addVariable(String newVariable)
        {
            this.variables.Add(newVariable);
        }
        public List<String> getVariables()
        {
            return this.variables;
        }

        /// <summary>
        /// Switches the parser to a new section. The field passed by ref aliases one of the is*
        /// flags. So the clearing steps first set it to false, and the final assignment sets it
        /// back to true. Swapping that order would leave every flag false, and the section's values
        /// would be dropped.
        /// </summary>
        private void setDataType(ref Boolean dataChange)
        {
            this.isEndPoint = false;
            this.isVariable = false;
            this.isDataDir = false;
            this.isTrace = false;
            this.isCPF = false;
            this.isOffline = false;
            this.isHost = false;
            dataChange = true;
        }

        /// <summary>
        /// Reads the file line by line. Blank lines are skipped, and the seven known headers switch
        /// the active section. Any other line is a value for the active section, and value lines
        /// before the first header match no flag and are ignored. The method returns
        /// SMK_INI_NOT_FOUND (1) when neither the path nor "..\..\" plus the path exists; otherwise
        /// it returns SMK_OK.
        /// </summary>
        public int readConfigFile(String filePath)
        {
            if (!File.Exists(filePath))
            {
                // The fallback lets the same relative path work from a working directory two
                // levels below the one holding the Data folder.
                if (File.Exists(@"..\..\"+filePath))
                {
                    filePath = @"..\..\" + filePath;
                }
                else
                {
                    return (int)ErrorNum.SMK_INI_NOT_FOUND;
                }
            }
            String leido;
                StreamReader objReader = new StreamReader(filePath);
                while ((leido=objReader.ReadLine())!= null)
                {
                    if (leido == "")
                    {
                        //Nothing to do
                    }
                    else
                    {
                        // Headers are matched exactly and case-sensitively, so "[Trace]" or a
                        // header with trailing spaces is treated as a value line for the current
                        // section.
                        if (leido == "[host]")
                        {
                            // A [host] header sets hasHost, but the value branch below has no case
                            // for isHost, so lines under it are not stored.
                            setDataType(ref isHost);
                            hasHost = true;
                        }
                        else if (leido == "[dataDir]")
                        {
                            setDataType(ref isDataDir);
                            hasDataDir = true;
                        }
                        else if (leido == "[endPoint]")
                        {
                            setDataType(ref isEndPoint);
                            hasEndPoint = true;
                        }
                        else if (leido == "[variables]")
                        {
                            setDataType(ref isVariable);
                            hasVariables = true;
                        }
                        else if (leido == "[trace]")
                        {
                            setDataType(ref isTrace);
                            hasTrace = true;
                        }
                        else if (leido == "[CPF]")
                        {
                            setDataType(ref isCPF);
                            hasCPF = true;
                        }
                        else if (leido == "[offline]")
                        {
                            setDataType(ref isOffline);
                            hasOffline = true;
                        }
                        else
                        {
                            // The checks are independent ifs, but setDataType keeps only one flag
                            // set. So each value line reaches one setter at most. For
                            // single-valued sections, a later line overwrites an earlier one.
                            if (this.isDataDir == true)
                            {
                                setDataDir(leido);
                            }

                            if (this.isEndPoint == true)
                            {
                                setEndPoint(leido);
                            }
                           
                            if (this.isTrace == true)
                            {
                                setTrace(leido);
                            }
                            if (this.isCPF == true)
                            {
                                setCPF(leido);
                            }
                            if (this.isVariable == true)
                            {
                                addVariable(leido);
                            }

                            if (this.isOffline == true)
                            {
                                setOffline(leido);
                            }
                        }
                    }
                }
                objReader.Close();

                return (int)ErrorNum.SMK_OK;
        }
        /// <summary>
        /// Checks the data directory before the endpoint. A file missing both sections therefore
        /// reports SMK_WRONG_INI_NO_FOLDER (7), and SMK_WRONG_INI_NO_ENDPOINT (8) appears only when
        /// [dataDir] is present.
        /// </summary>
        public int checkIniFile()
        {
            if (!hasDataDir)
            {
                return ((int)ErrorNum.SMK_WRONG_INI_NO_FOLDER);
            }
            else
            {
                if (!hasEndPoint)
                {
                    return ((int)ErrorNum.SMK_WRONG_INI_NO_ENDPOINT);
                }
                else
                {
                    return (int)ErrorNum.SMK_OK;
                }
            }
        }

    }

    /// <summary>
    /// Status codes that the methods return as plain ints. 0 is success, and every other value
    /// names a failure kind.
    /// </summary>
    public enum ErrorNum
    {
        SMK_OK = 0,
        SMK_INI_NOT_FOUND = 1,
        SMK_NO_CONNECTION = 2,
        SMK_SOAP_UNAVAILABLE = 3,
        SMK_SOAP_ERROR = 4,
        SMK_WRONG_DATAFILE = 5,
        SMK_WRONG_FOLDER = 6,
        SMK_WRONG_INI_NO_FOLDER=7,
        SMK_WRONG_INI_NO_ENDPOINT=8 ,
        SMK_WRONG_INI_NO_HOST=9,
        SMK_WRONG_INI_NO_XSLT=10,
        SMK_XSLT_PARSE_ERROR=11,
        SMK_NO_FP_SERVICE=12 ,
        SMK_NO_FP_END_POINT=13
        
    }

    /// <summary>
    /// Batch entry points that each process one kind of queued file. They share the settings loaded
    /// in the constructor.
    /// </summary>
    public class ReadSessions
    {
        private ConfigValues cfg;
        private proSimSOAP soap;

        public ReadSessions()
        {
            cfg = new ConfigValues();
            // The status returned by readConfigFile is not kept. If the file is missing, dataDir
            // stays empty, and readDataDir then fails inside Directory.GetFiles and reports
            // SMK_SOAP_ERROR.
            cfg.readConfigFile(cfg.getConfigFile());
        }

        /// <summary>
        /// Sends every file in the configured data directory to the handler chosen by its last
        /// three characters. rdret holds only the result of the last file handled, so an earlier
        /// failure followed by a success still yields SMK_OK. Any exception, such as a path shorter
        /// than three characters or a missing directory, is caught and reported as SMK_SOAP_ERROR
        /// (4).
        /// </summary>
        public int readDataDir()
        {
            try
            {
                string[] files;
                int rdret = 0;
                files = Directory.GetFiles(cfg.getDataDir());
                foreach (string filePath in files)
                {
                    // The match uses the raw tail of the path, not a parsed extension. "a.xml" and
                    // "notxml" both select readXMLFile, and unlisted tails are skipped with rdret
                    // left unchanged.
                    switch (filePath.Substring(filePath.Length - 3, 3))
                    {
                        case "xml":
                            rdret=readXMLFile(filePath);
                            break;
                        case "ssn":
                            rdret= readSSNFile(filePath);
                            break;
                        case "tsn":
                            rdret = readTransactionLog(filePath);
                            break;
                        case "pss":
                            rdret = readPSSession(filePath);
                            break;
                        default:
                            break;
                    }
                }
                // Only these two codes are passed through to the caller; any other stored value
                // collapses to SMK_OK.
                if ((rdret==(int)ErrorNum.SMK_SOAP_UNAVAILABLE) || (rdret==(int)ErrorNum.SMK_NO_CONNECTION))
                {
                    return rdret;
                }
                return (int)ErrorNum.SMK_OK;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ERROR\n" + e.Message + "\n" + e.StackTrace);
                return (int)ErrorNum.SMK_SOAP_ERROR;
            }
        }

        /// <summary>
        /// Removes an .ssn file without sending it and returns SMK_OK. A failed delete is reported
        /// as SMK_SOAP_ERROR.
        /// </summary>
        private int readSSNFile(String filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                return (int)ErrorNum.SMK_OK;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ERROR\n" + e.Message + "\n" + e.StackTrace);
                return (int)ErrorNum.SMK_SOAP_ERROR;
            }
        }

        /// <summary>
        /// Reads NOW, ID_SIMULATOR_SERIAL_CODE and AULA_ID from the file and logs each step through
        /// LOG.sendLog. A session whose NOW equals "false" is deleted. Otherwise it is sent through
        /// proSimSOAP once five minutes have passed since NOW, and then deleted. This method
        /// returns SMK_OK on every path, including after errors.
        /// </summary>
        private int readSSNFile_old(String filePath)
        {
            //Este método no se usa ya.
            try
            {
                StreamReader objReader = new System.IO.StreamReader(filePath);
                soap = new proSimSOAP();
                String fileData;
                String now;
                String aulaId;
                String idSimulator;
                String xmlResult;
                DateTime dt;

                fileData = objReader.ReadToEnd();
                now = SMKCOM.XML.getElement(fileData, "NOW");
                idSimulator = SMKCOM.XML.getElement(fileData, "ID_SIMULATOR_SERIAL_CODE");
                aulaId = SMKCOM.XML.getElement(fileData, "AULA_ID");

                WMI infoHW = new WMI();
                String hardwareId = infoHW.getHWID();

                
                dt = DateTime.Now;

                LOG.sendLog(idSimulator, hardwareId, "Leyendo fichero: " + aulaId + ".ssn", fileData, dt.ToString(), "proSimBatch");
                
                // The reader is closed before File.Delete, because deleting a file that is still
                // held open can fail.
                if (now=="false")
                {
                    System.Console.WriteLine("Eliminando ssn:" + aulaId);
                    LOG.sendLog(idSimulator, hardwareId, "Borrada sesión a cancelar por tener formato antiguo: " + aulaId, fileData, dt.ToString(), "proSimBatch");
                    objReader.Close();
                    File.Delete(filePath);
                }
                else
                {
                    System.Console.WriteLine("Tratando ssn:" + aulaId);
                    objReader.Close();
                    try
                    {
                        System.IFormatProvider culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                        // NOW is parsed with the current thread culture as local time, so the same
                        // text can parse differently, or fail, on a machine with other regional
                        // settings.
                        DateTime dtIni = DateTime.Parse(now, culture, System.Globalization.DateTimeStyles.AssumeLocal);

                        // Worked example: NOW 10:00 and current time 10:04 gives 4 minutes, so the
                        // file stays for a later run; at 10:05 it reaches 5 and is sent.
                        if (dt.Subtract(dtIni).TotalMinutes >= 5)
                        {
                            LOG.sendLog(idSimulator, hardwareId, "Enviando fichero " + aulaId + ".ssn a ProSimulador", fileData, dt.ToString(), "proSimBatch");
                            xmlResult = soap.sendSOAPMessage(fileData);
                            String retCode = SMKCOM.XML.getElement(xmlResult, "COD_RETURN");
                            LOG.sendLog(idSimulator, hardwareId, "Resultado WebService ProSimulador (" + aulaId + ".ssn)", xmlResult, dt.ToString(), "proSimBatch");
                            objReader.Close();
                            File.Delete(filePath);
                            LOG.sendLog(idSimulator, hardwareId, "Encontrada sesión a cancelar: " + aulaId, "Sesión borrada del directorio local. El servidor devolvió " + retCode + ". Resultado: " + xmlResult, dt.ToString(), "proSimBatch");
                        }
                        else
                        {
                            LOG.sendLog(idSimulator, hardwareId, "Sesión no cancelada por intervalo de tiempo no superado (5 minutos): " + aulaId, fileData, dt.ToString(), "proSimBatch");
                        }
                    }
                    catch (Exception e2)
                    {
                        System.Console.WriteLine(e2.Message);
                        try
                        {
                            // This is the fallback when NOW cannot be parsed. The age here comes
                            // from the file's creation time, and the whole-day count must exceed
                            // 7. A file created 7 days and 23 hours ago therefore counts as 7 days
                            // and is kept.
                            DateTime dtFileIni = System.IO.File.GetCreationTime(filePath);
                            if (dt.Subtract(dtFileIni).Days > 7)
                            {
                                File.Delete(filePath);
                                LOG.sendLog(idSimulator, hardwareId, "Sesión borrada por intervalo de tiempo superior a una semana: " + aulaId + "; " + e2.Message, fileData, dt.ToString(), "proSimBatch");
                            }
                            else
                            {
                                LOG.sendLog(idSimulator, hardwareId, "Sesión no borrada por error: " + aulaId + "; " + e2.Message, fileData, dt.ToString(), "proSimBatch");
                            }
                            System.Console.WriteLine(e2.Message);
                        }
                        catch (Exception e3)
                        {
                            LOG.sendLog(idSimulator, hardwareId, "ERROR: " + filePath + "; " + e3.Message + "\n" + e3.StackTrace, fileData, dt.ToString(), "proSimBatch");
                            System.Console.WriteLine(e3.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ERROR \n" + e.Message + "\n" + e.StackTrace);
            }
            return (int)ErrorNum.SMK_OK;
        }

        /// <summary>
        /// Sends the whole file text as one proSimSOAP message, then deletes the file and returns
        /// SMK_OK. The reader is opened before the try, so a file that cannot be opened throws to
        /// the caller instead of returning a code.
        /// </summary>
        public int readXMLFile(String filePath)
        {
            StreamReader objReader = new System.IO.StreamReader(filePath);
            try
            {
                soap = new proSimSOAP();
                soap.sendSOAPMessage(objReader.ReadToEnd());
                objReader.Close();
                System.IO.File.Delete(filePath);
                return (int)ErrorNum.SMK_OK;
            }
            catch (Exception e)
            {
                objReader.Close();
                System.Console.WriteLine("ERROR readXMLFile\n" + e.Message + "\n" + e.StackTrace);
                // Files that cannot be sent are kept for retry until their last write time is more
                // than ten days old. For example, a file last written 12 days ago is deleted,
                // while one written 9 days ago stays. The method returns SMK_SOAP_ERROR in both
                // cases.
                DateTime dt = DateTime.Now.AddDays(-10);
                if (System.IO.File.GetLastWriteTime(filePath) < dt)
                {
                    System.IO.File.Delete(filePath);
                    System.Console.WriteLine("Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                }
                return (int)ErrorNum.SMK_SOAP_ERROR;
            }
        }
        /// <summary>
        /// Sends a .tsn file's contents through SMKCOM.SOAP.performSOAPOperation with the "sendLog"
        /// operation, then deletes the file. Progress goes to a per-method log file. That log is
        /// opened before the try and closed on both the success and failure paths.
        /// </summary>
        public int readTransactionLog(String filePath)
        {
            LOG lobj = new LOG();
            lobj.setLogFile ("Data\\Prosimulador\\readTransactionLog.log");
            lobj.openLogFile (false);
            lobj.writeToLog("Comprobando fichero " + filePath);


            StreamReader objReader = new System.IO.StreamReader(filePath);
            try
            {
                String logContent = objReader.ReadToEnd();
                lobj.writeToLog("contenido tsn a enviar:\n" +logContent);
                // If this call throws, the file is not deleted. The catch then applies the same
                // ten-day age rule as readXMLFile.
                SMKCOM.SOAP.performSOAPOperation(logContent, "sendLog", "http://logs.example/ws/log.php");
                objReader.Close();
                System.IO.File.Delete(filePath);
                lobj.writeToLog("Fichero: " + filePath + " borrado correctamente.");
                lobj.closeLog();
                return (int)ErrorNum.SMK_OK;
            }
            catch (Exception e)
            {
                objReader.Close();
                lobj.writeToLog("ERROR readTransactionLog\n" + e.Message + "\n" + e.StackTrace);
                DateTime dt = DateTime.Now.AddDays(-10);
                if (System.IO.File.GetLastWriteTime(filePath) < dt)
                {
                    System.IO.File.Delete(filePath);
                    lobj.writeToLog("Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                }
                lobj.closeLog();
                return (int)ErrorNum.SMK_SOAP_ERROR;
            }
        }

        /// <summary>
        /// Sends a .pss file through the "closeSession2" SOAP operation and deletes it once sent.
        /// On failure it applies the ten-day age rule and returns SMK_SOAP_ERROR.
        /// </summary>
        public int readPSSession(String filePath)
        {
            StreamReader objReader = new System.IO.StreamReader(filePath);
            try
            {
                SMKCOM.SOAP.performSOAPOperation(objReader.ReadToEnd(), "closeSession2", "http://sessions.example/ws/sessionsPS.php");
                objReader.Close();
                System.IO.File.Delete(filePath);
                return (int)ErrorNum.SMK_OK;
            }
            catch (Exception e)
            {
                objReader.Close();
                System.Console.WriteLine(e.Message);
                DateTime dt = DateTime.Now.AddDays(-10);
                if (System.IO.File.GetLastWriteTime(filePath) < dt)
                {
                    System.IO.File.Delete(filePath);
                    System.Console.WriteLine("Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                }
                return (int)ErrorNum.SMK_SOAP_ERROR;
            }
        }

        /// <summary>
        /// Passes the operation name "sendSessionsSQLite" to WMI.dbFunc. Any exception is reported
        /// as SMK_NO_CONNECTION (2), a code that lets readDataDir-style callers tell a network
        /// problem apart from other failures.
        /// </summary>
        public int sendSessionsSQLite()
        {
            LOG lobj = new LOG();
            lobj.setLogFile(".\\Data\\Prosimulador\\sendSessionsSQLite.log");
            lobj.openLogFile(false);

            try
            {
                SMKCOM.WMI wmi = new SMKCOM.WMI();

                String[] parameters= {"sendSessionsSQLite"};
                
                wmi.dbFunc (parameters);

                lobj.writeToLog("FIN sendSessionsSQLite");

            }
            catch (Exception e)
            {
                lobj.writeToLog("Error sendSessionsSQLite:\n" + e.Message + "\n" + e.StackTrace);
                // The log is closed inside the catch because the method returns from there and
                // never reaches the closeLog call below.
                lobj.closeLog();
                System.Console.WriteLine("Error sendSessionsSQLite:\n" + e.Message + "\n" + e.StackTrace);
                return (int)ErrorNum.SMK_NO_CONNECTION;
            }

            lobj.closeLog();
            return (int)ErrorNum.SMK_OK;
        }

        /// <summary>
        /// Uploads every file in .\Temp whose path ends in "smkr" through sendFTPFile and leaves
        /// other files alone. retcode reflects only the last upload attempted. Directory errors, or
        /// a path shorter than four characters, make Substring or GetFiles throw, and the method
        /// then returns SMK_WRONG_FOLDER (6).
        /// </summary>
        public int readReplay()
        {
            LOG lobj = new LOG();
            lobj.setLogFile(".\\Data\\Prosimulador\\readReplay.log");
            lobj.openLogFile(false);
            String[] files;
            int retcode = (int)ErrorNum.SMK_OK;

            
            String carpetaTemp = ".\\Temp";
            
            try
            {
                files = Directory.GetFiles(carpetaTemp);
                foreach (string filePath in files)
                    {
                        String fichExt = filePath.Substring(filePath.Length - 4, 4);
                        if (fichExt == "smkr")
                        {
                            lobj.writeToLog ("Enviando fichero: " + filePath);
                            // sendFTPFile deletes the file after a successful upload and applies
                            // its own ten-day deletion rule on failure. So this loop only logs the
                            // outcome.
                            retcode = sendFTPFile(filePath);
                            if (retcode == (int)ErrorNum.SMK_SOAP_UNAVAILABLE)
                            {
                                lobj.writeToLog("Error al enviar el fichero: " + filePath + "si fue modificado hace mas de 10 días, se procederá a su borrado.");
                            }
                        }
                    }
                    lobj.closeLog();
                    // Example: if the first upload fails (3) and the second succeeds (0), retcode
                    // is 0 and the method returns SMK_OK.
                    if ((retcode == (int)ErrorNum.SMK_SOAP_UNAVAILABLE) || (retcode == (int)ErrorNum.SMK_NO_CONNECTION))
                    {
                        return retcode;
                    }
                    return (int)ErrorNum.SMK_OK;
                
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error readReplay:\n" + e.Message + "\n" + e.StackTrace);
                lobj.writeToLog("Error readReplay:\n" + e.Message + "\n" + e.StackTrace);
                lobj.closeLog();
                return (int)ErrorNum.SMK_WRONG_FOLDER;

            }
            
        }

        /// <summary>
        /// Same scan as readReplay over .\Temp, but it uploads names ending in "smkt" and deletes
        /// names ending in "csv" without sending them. Every file name is logged before it is
        /// checked.
        /// </summary>
        public int readTelemetry()
        {
            LOG lobj = new LOG();
            lobj.setLogFile(".\\Data\\Prosimulador\\readTelemetry.log");
            lobj.openLogFile(false);
            String[] files;
            int retcode = (int)ErrorNum.SMK_OK;

            String carpetaTemp = ".\\Temp";
            try
            {
                files = Directory.GetFiles(carpetaTemp);
                foreach (string filePath in files)
                {
                    String fichExt = filePath.Substring(filePath.Length - 4, 4);
                    lobj.writeToLog ("Leyendo fichero: " + filePath);
                    if (fichExt == "smkt")
                    {
                        lobj.writeToLog ("Enviando fichero: " + filePath);
                        retcode = sendFTPFile(filePath);
                        if (retcode == (int)ErrorNum.SMK_SOAP_UNAVAILABLE)
                        {
                            lobj.writeToLog ("Error al enviar el fichero: " + filePath + "si fue modificado hace mas de 10 días, se procederá a su borrado.");
                        }
                    }
                    else
                    {
                        // The three-character check runs only for files that did not match "smkt".
                        // Names of length 3 pass the first Substring, fail here only if shorter,
                        // and are otherwise skipped.
                        String csvExt = filePath.Substring(filePath.Length - 3, 3);
                        if (csvExt == "csv")
                        {
                            lobj.writeToLog("Eliminando fichero: " + filePath);
                            System.IO.File.Delete(filePath);
                        }
                    }
                }
                lobj.closeLog();
                if ((retcode == (int)ErrorNum.SMK_SOAP_UNAVAILABLE) || (retcode == (int)ErrorNum.SMK_NO_CONNECTION))
                {
                    return retcode;
                }

                return (int)ErrorNum.SMK_OK;

            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error readTelemetry:\n" + e.Message + "\n" + e.StackTrace);
                lobj.writeToLog("Error readTelemetry:\n" + e.Message + "\n" + e.StackTrace);
                lobj.closeLog();
                return (int)ErrorNum.SMK_WRONG_FOLDER;

            }
        }
        /// <summary>
        /// Mirrors readTelemetry for names ending in "smkd". It uploads them with
        /// sendFTPFileSocrates, deletes "csv" files, and logs under Data\Socrates instead of
        /// Data\Prosimulador.
        /// </summary>
        public int readDiagnosticFileError()
        {
            LOG lobj = new LOG();
            lobj.setLogFile(@".\Data\Socrates\readDiagnosticFileError.log");
            lobj.openLogFile(false);
            String[] files;
            int retcode = (int)ErrorNum.SMK_OK;

            String carpetaTemp = ".\\Temp";
            try
            {
                files = Directory.GetFiles(carpetaTemp);
                foreach (string filePath in files)
                {
                    String fichExt = filePath.Substring(filePath.Length - 4, 4);
                    lobj.writeToLog("Leyendo fichero: " + filePath);
                    if (fichExt == "smkd")
                    {
                        lobj.writeToLog("Enviando fichero: " + filePath);
                        retcode = sendFTPFileSocrates(filePath);
                        if (retcode == (int)ErrorNum.SMK_SOAP_UNAVAILABLE)
                        {
                            lobj.writeToLog("Error al enviar el fichero: " + filePath + "si fue modificado hace mas de 10 días, se procederá a su borrado.");
                        }
                    }
                    else
                    {
                        String csvExt = filePath.Substring(filePath.Length - 3, 3);
                        if (csvExt == "csv")
                        {
                            lobj.writeToLog("Eliminando fichero: " + filePath);
                            System.IO.File.Delete(filePath);
                        }
                    }
                }
                lobj.closeLog();
                if ((retcode == (int)ErrorNum.SMK_SOAP_UNAVAILABLE) || (retcode == (int)ErrorNum.SMK_NO_CONNECTION))
                {
                    return retcode;
                }

                return (int)ErrorNum.SMK_OK;

            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error readDiagnosticFileError:\n" + e.Message + "\n" + e.StackTrace);
                lobj.writeToLog("Error readDiagnosticFileError:\n" + e.Message + "\n" + e.StackTrace);
                lobj.closeLog();
                return (int)ErrorNum.SMK_WRONG_FOLDER;

            }
        }

        /// <summary>
        /// Uploads one file by FTP under its own file name to a fixed folder on the server. It
        /// deletes the local copy after the upload stream closes. Success returns SMK_OK, and any
        /// upload failure returns SMK_SOAP_UNAVAILABLE (3), which the scanning callers pass up to
        /// their own callers.
        /// </summary>
        public int sendFTPFile(String filePath)
        {
            String urlHost = "ftp://sessions.example";
            String folder = "/httpdocs/rep_telem/";
            String user = "<FTP_USER>";
            String pass = "<FTP_PASSWORD>";


            // FileInfo.Length is read outside the try, so a file that vanished since the directory
            // scan throws to the caller. The caller's catch then returns SMK_WRONG_FOLDER.
            FileInfo fileInfo = new System.IO.FileInfo(filePath);
            String fileSize = (fileInfo.Length / 1000).ToString();
            String newFileName = fileInfo.Name;

            try
            {
                System.Net.FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(urlHost + folder + newFileName);
                ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                ftpRequest.Credentials = new NetworkCredential(user, pass);
                ftpRequest.UsePassive = true;
                ftpRequest.UseBinary = true;
                ftpRequest.KeepAlive = true;
                // A value of -1 disables both timeouts, so a stalled transfer blocks this thread
                // with no time limit.
                ftpRequest.Timeout = -1;
                ftpRequest.ReadWriteTimeout = -1;

                // The whole file is loaded into one buffer sized to the stream length, so memory
                // use grows with file size. A single Read call fills it.
                FileStream stream = System.IO.File.OpenRead(filePath);
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                stream.Close();

                // Getting the request stream opens the FTP data connection, and closing it
                // finishes the upload. Only after that point is the local file deleted.
                Stream ftpStream = ftpRequest.GetRequestStream();
                ftpStream.Write(buffer, 0, buffer.Length);
                ftpStream.Flush();
                ftpStream.Close();

                System.Console.WriteLine("\nArchivo enviado correctamente al servidor " + urlHost);

                if (System.IO.File.Exists(filePath))
                {
                    System.Console.WriteLine("Eliminando fichero: " + filePath);
                    System.IO.File.Delete(filePath);

                }

                return (int)ErrorNum.SMK_OK;


            }
            catch (Exception e)
            {
                System.Console.WriteLine("Mensaje Excepción: " + e.Message);
                System.Console.WriteLine("StackTrace: " + e.StackTrace);


                // This is the same ten-day rule used by the SOAP senders. Recent files stay in
                // .\Temp, and the next readReplay, readTelemetry or readDiagnosticFileError run
                // retries them.
                if (System.IO.File.GetLastWriteTime(filePath) < (DateTime.Now.AddDays(-10)))
                {
                    System.IO.File.Delete(filePath);
                    System.Console.WriteLine("Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                }
                else
                {
                    System.Console.WriteLine("El Fichero " + filePath + " fue creado: " + System.IO.File.GetLastWriteTime(filePath));
                }

                return (int)ErrorNum.SMK_SOAP_UNAVAILABLE;
            }

        }

        /// <summary>
        /// This upload is identical to sendFTPFile, including the server folder, timeouts and
        /// ten-day rule. Only the login credentials differ.
        /// </summary>
        public int sendFTPFileSocrates(String filePath)
        {
            String urlHost = "ftp://sessions.example";
            String folder = "/httpdocs/rep_telem/";
            String user = "<FTP_DIAGNOSTIC_USER>";
            String pass = "<FTP_DIAGNOSTIC_PASSWORD>";


            FileInfo fileInfo = new System.IO.FileInfo(filePath);
            String fileSize = (fileInfo.Length / 1000).ToString();
            String newFileName = fileInfo.Name;

            try
            {
                System.Net.FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(urlHost + folder + newFileName);
                ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                ftpRequest.Credentials = new NetworkCredential(user, pass);
                ftpRequest.UsePassive = true;
                ftpRequest.UseBinary = true;
                ftpRequest.KeepAlive = true;
                ftpRequest.Timeout = -1;
                ftpRequest.ReadWriteTimeout = -1;

                FileStream stream = System.IO.File.OpenRead(filePath);
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                stream.Close();

                Stream ftpStream = ftpRequest.GetRequestStream();
                ftpStream.Write(buffer, 0, buffer.Length);
                ftpStream.Flush();
                ftpStream.Close();

                System.Console.WriteLine("\nArchivo enviado correctamente al servidor " + urlHost);

                if (System.IO.File.Exists(filePath))
                {
                    System.Console.WriteLine("Eliminando fichero: " + filePath);
                    System.IO.File.Delete(filePath);

                }

                return (int)ErrorNum.SMK_OK;


            }
            catch (Exception e)
            {
                System.Console.WriteLine("Mensaje Excepción: " + e.Message);
                System.Console.WriteLine("StackTrace: " + e.StackTrace);


                if (System.IO.File.GetLastWriteTime(filePath) < (DateTime.Now.AddDays(-10)))
                {
                    System.IO.File.Delete(filePath);
                    System.Console.WriteLine("Fichero " + filePath + " eliminado por tener mas de 10 días de antigüedad.");
                }
                else
                {
                    System.Console.WriteLine("El Fichero " + filePath + " fue creado: " + System.IO.File.GetLastWriteTime(filePath));
                }

                return (int)ErrorNum.SMK_SOAP_UNAVAILABLE;
            }

        }

        /// <summary>
        /// Returns SMK_OK without doing any other work.
        /// </summary>
        public int sendSessionToProsimulador()
        {
            return (int) ErrorNum.SMK_OK;
        }

        /// <summary>
        /// Passes the operation name "sendLogsSQLite" to WMI.dbFunc and returns SMK_NO_CONNECTION
        /// on any exception. The log lines it writes use the label "updateSesionSQLite".
        /// </summary>
        public int sendLogsSQLite()
        {
            LOG lobj = new LOG();
            lobj.setLogFile(".\\Data\\Prosimulador\\sendLogSQLite.log");
            lobj.openLogFile(false);

            lobj.writeToLog("INICIO updateSesionSQLite");

            try
            {
                SMKCOM.WMI wmi = new SMKCOM.WMI();

                String[] parameters = { "sendLogsSQLite" };


                wmi.dbFunc(parameters);

                lobj.writeToLog("FIN updateSesionSQLite");

            }
            catch (Exception e)
            {
                lobj.writeToLog("Error updateSesionSQLite:\n" + e.Message + "\n" + e.StackTrace);
                lobj.closeLog();
                System.Console.WriteLine("Error updateSesionSQLite:\n" + e.Message + "\n" + e.StackTrace);
                // Returning from the catch skips the closeLog call at the end, so the log is
                // closed on the line above instead.
                return (int)ErrorNum.SMK_NO_CONNECTION;
            }

            lobj.closeLog();
            return (int)ErrorNum.SMK_OK;
        }


    }


}
