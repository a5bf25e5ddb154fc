using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Each test runs in a fresh copy of the shipped Data folder, in a temporary folder made the
	/// current directory, as the library's paths are relative to it.
	/// </summary>
	public abstract class TestFolder : IDisposable
	{
		protected readonly string root = Path.Combine (Path.GetTempPath (), "prosim-" + Guid.NewGuid ().ToString ("N"));
		private readonly string previous = Environment.CurrentDirectory;

		protected TestFolder()
		{
			string shipped = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "Data");
			foreach (string file in Directory.GetFiles (shipped, "*", SearchOption.AllDirectories)) {
				string copy = root + file.Substring (AppDomain.CurrentDomain.BaseDirectory.TrimEnd ('/').Length);
				Directory.CreateDirectory (Path.GetDirectoryName (copy));
				File.Copy (file, copy);
			}
			Environment.CurrentDirectory = root;
		}

		/// <summary>
		/// The first column of what the query finds in the library's database.
		/// </summary>
		protected static List<string> column(string sql)
		{
			List<string> values = new List<string> ();
			using (SqliteConnection conn = new SqliteConnection ("Data Source=" + Path.Combine ("Data", "Prosimulador", "ProSimulador.db"))) {
				conn.Open ();
				using (SqliteCommand cmd = new SqliteCommand (sql, conn))
				using (SqliteDataReader reader = cmd.ExecuteReader ())
					while (reader.Read ())
						values.Add (Convert.ToString (reader.GetValue (0)));
			}
			return values;
		}

		public virtual void Dispose()
		{
			Environment.CurrentDirectory = previous;
			Directory.Delete (root, true);
		}
	}
}
