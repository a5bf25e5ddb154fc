using System;
using System.IO;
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

		public virtual void Dispose()
		{
			Environment.CurrentDirectory = previous;
			Directory.Delete (root, true);
		}
	}
}
