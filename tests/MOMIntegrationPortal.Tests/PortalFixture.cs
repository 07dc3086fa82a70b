/*
 * Runs one database server process for the whole test run and points the portal at it. The
 * constructor finds the repository, starts the newest SqlServer.dll on a free port with a new
 * database file and the QUABETIA.sql script, waits until the port accepts connections, then writes
 * the settings file. Test parallelism is off because every test shares this server and that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelsaRo.AIF.MOM.MOMIntegrationPortal.Tests
{
	/// <summary>
	/// Starts the SQL Server stand-in on a new database and writes the portal's settings file where its constructor looks;
	/// stops the stand-in by its PID at the end.
	/// </summary>
	public class PortalFixture : IDisposable
	{
		public static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UFMOMCF", "MOMIntegrationPortal", "MOMIntegrationPortal.xml");
		public readonly string ConnectionString;
		private readonly Process _standIn;

		public PortalFixture()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while(!File.Exists(Path.Combine(root, "db", "QUABETIA.sql"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
			string dll = Directory.GetFiles(Path.Combine(root, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)
				.OrderByDescending(File.GetLastWriteTimeUtc).First();
			string db = Path.Combine(Path.GetTempPath(), "QUABETIA-test-" + Guid.NewGuid().ToString("N") + ".db");
			// Binding port 0 lets the OS choose a free port, which is then released and passed to
			// the process.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{db}\" \"{Path.Combine(root, "db", "QUABETIA.sql")}\"") { UseShellExecute = false });
			for(int i = 0; ; i++)
			{
				// Polls every 200 ms; after 101 sleeps (about 20 s) the 102nd failed attempt is
				// rethrown.
				try { new TcpClient("127.0.0.1", port).Close(); break; }
				catch(SocketException) { if(i > 100) throw; Thread.Sleep(200); }
			}
			ConnectionString = $"Data Source=127.0.0.1,{port};Initial Catalog=QUABETIA;User ID=sa;Password=mom;";
			WriteSettings();
		}

		public void WriteSettings()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
			// Also called by tests to put the original settings back.
			File.WriteAllText(SettingsFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<MOMIntegrationPortal>\n"
				+ $"  <add key=\"MOMPortal_DBCON\" value=\"{ConnectionString}\" />\n  <add key=\"MOMPortal_LOG\" value=\"log/MOMIntegrationPortal.log\" />\n</MOMIntegrationPortal>\n");
		}

		public void Dispose()
		{
			// Waiting after Kill ensures the process has exited before disposal returns.
			_standIn.Kill();
			_standIn.WaitForExit();
		}
	}

	/// <summary>
	/// Binds the fixture to the "portal" collection, so one instance is shared by every class
	/// marked with it.
	/// </summary>
	[CollectionDefinition("portal")]
	public class PortalCollection : ICollectionFixture<PortalFixture> { }
}
