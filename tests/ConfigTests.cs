/*
 * Checks that the config loader reads the shipped ini in the fresh test folder, passes its own
 * check and exposes the endpoint, data folder, variable mappings and trace and offline flags. It
 * also checks that a missing file, or an ini lacking one section, gives the matching error code.
 * Each case calls readConfigFile before checkIniFile.
 */
using System.IO;
using ProSimuladorDLL;
using Xunit;

namespace Tests
{
	public class ConfigTests : TestFolder
	{
		[Fact]
		public void ShippedIniIsReadAndChecked()
		{
			ConfigValues cfg = new ConfigValues ();
			Assert.Equal ((int)ErrorNum.SMK_OK, cfg.readConfigFile (cfg.getConfigFile ()));
			Assert.Equal ((int)ErrorNum.SMK_OK, cfg.checkIniFile ());
			Assert.Equal ("http://127.0.0.1:8731/Simulador.svc", cfg.getEndPoint ());
			Assert.True (File.Exists (Path.Combine (cfg.getDataDir (), "loginResult.xsl")));
			// Assert.Equal compares the arrays element by element, so the mappings must come back
			// in this order.
			Assert.Equal (new[]{ "LOGIN_REQUEST=login", "LOGOUT_REQUEST=logout", "SESSION_BEGIN_REQUEST=session_begin", "SESSION_END_REQUEST=session_end" }, cfg.getVariables ());
			Assert.Equal ("true", cfg.getTrace ());
			Assert.Equal ("false", cfg.getOffline ());
		}

		[Fact]
		public void WrongIniFilesAreReported()
		{
			Assert.Equal ((int)ErrorNum.SMK_INI_NOT_FOUND, new ConfigValues ().readConfigFile ("missing.ini"));

			// Only the endPoint section is written, so the check reports the missing folder; the
			// next file has only dataDir.
			File.WriteAllText ("noFolder.ini", "[endPoint]\nhttp://127.0.0.1:8731/Simulador.svc\n");
			ConfigValues noFolder = new ConfigValues ();
			noFolder.readConfigFile ("noFolder.ini");
			Assert.Equal ((int)ErrorNum.SMK_WRONG_INI_NO_FOLDER, noFolder.checkIniFile ());

			File.WriteAllText ("noEndPoint.ini", "[dataDir]\n.\\Data\\Sessions\n");
			ConfigValues noEndPoint = new ConfigValues ();
			noEndPoint.readConfigFile ("noEndPoint.ini");
			Assert.Equal ((int)ErrorNum.SMK_WRONG_INI_NO_ENDPOINT, noEndPoint.checkIniFile ());
		}
	}
}
