using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PURLGenerator.Tests
{
	/// <summary>
	/// Runs the built PURLGenerator.exe under Mono in a scratch working directory, on files the
	/// test writes there.
	/// </summary>
	public class Runner : IDisposable
	{
		public static readonly string BinDirectory = AppDomain.CurrentDomain.BaseDirectory;
		public readonly string Directory = Path.Combine(Path.GetTempPath(), "purl-test-" + Guid.NewGuid().ToString("N"));
		public string Output = "";
		public string Language = "C";

		public Runner()
		{
			System.IO.Directory.CreateDirectory(Directory);
		}

		/// <summary>
		/// Parameters for an offline run with every key that Main and writeEPSFiles read.
		/// </summary>
		public static Dictionary<string, string> Parameters()
		{
			return new Dictionary<string, string>
			{
				["APIKEY"] = "testkey", ["APIURL"] = "localhost:" + ConfiguredPort(), ["CAMPAIGNID"] = "42",
				["LISTNAME"] = "Spring mailing", ["DOMAIN"] = "example.com", ["ONLINEPREVIEW"] = "false",
				["ONLINEPROD"] = "false", ["USEPASSWORD"] = "false", ["USEPURL"] = "true",
				["PURLTEXTSHIFTX"] = "10", ["PURLTEXTSHIFTY"] = "20", ["PURLTEXTMAXLENGTH"] = "40",
				["PURLFONTNAME"] = "Helvetica", ["PURLHLFONTNAME"] = "Helvetica-Bold", ["PURLFONTSIZE"] = "12",
				["PURLHLFONTSIZE"] = "14", ["PURLFONTCOLORC"] = "0", ["PURLFONTCOLORM"] = "100",
				["PURLFONTCOLORY"] = "0", ["PURLFONTCOLORK"] = "0", ["PASSTEXTSHIFTX"] = "10",
				["PASSTEXTSHIFTY"] = "5", ["PASSTEXTMAXLENGTH"] = "10", ["PASSFONTNAME"] = "Courier",
				["PASSFONTSIZE"] = "10", ["PASSFONTCOLORC"] = "0", ["PASSFONTCOLORM"] = "0",
				["PASSFONTCOLORY"] = "0", ["PASSFONTCOLORK"] = "100", ["USEUNDERLINE"] = "false",
				["USEHILIGHT"] = "false", ["USEBARCODE"] = "false",
			};
		}

		/// <summary>
		/// The port of the client endpoint that PURLGenerator.exe.config configures.
		/// </summary>
		public static int ConfiguredPort()
		{
			XDocument config = XDocument.Load(Path.Combine(BinDirectory, "PURLGenerator.exe.config"));
			return new Uri(config.Descendants("endpoint").Single().Attribute("address").Value).Port;
		}

		/// <summary>
		/// Writes a recipient file with a CITY column that makes its content, and so its cache
		/// file, unique to this runner.
		/// </summary>
		public string WriteRecipients(string name, params string[] firstAndLastNames)
		{
			StringBuilder text = new StringBuilder("FIRSTNAME\tLASTNAME\tCITY\r\n");
			for (int i = 0; i < firstAndLastNames.Length; i += 2)
				text.Append(firstAndLastNames[i] + "\t" + firstAndLastNames[i + 1] + "\t" + Path.GetFileName(Directory) + "\r\n");
			return Write(name, text.ToString());
		}

		public string WriteParameters(string name, Dictionary<string, string> parameters)
		{
			return Write(name, string.Join("\r\n", parameters.Select(p => p.Key + "=" + p.Value)));
		}

		public string Write(string name, string text)
		{
			File.WriteAllText(Path.Combine(Directory, name), text);
			return name;
		}

		public string Read(string name)
		{
			return File.ReadAllText(Path.Combine(Directory, name));
		}

		public bool Exists(string name)
		{
			return File.Exists(Path.Combine(Directory, name));
		}

		/// <summary>
		/// Runs the program and returns its exit code; Mono reports Main's -1 as 255.
		/// </summary>
		public int Run(params string[] args)
		{
			Process process = Start(Path.Combine(BinDirectory, "PURLGenerator.exe"), args, Directory, Language);
			Output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return process.ExitCode;
		}

		public static Process Start(string program, string[] args, string workingDirectory, string language = "C")
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + program + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
			{
				WorkingDirectory = workingDirectory,
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			info.EnvironmentVariables["LANG"] = language;
			return Process.Start(info);
		}

		/// <summary>
		/// The cache files that a run on this data file leaves in the temp folder.
		/// </summary>
		public string[] CacheFiles(string dataFile)
		{
			byte[] hash = MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(Directory, dataFile)));
			return System.IO.Directory.GetFiles(Path.GetTempPath(), BitConverter.ToString(hash).Replace("-", "") + "_*.cache");
		}

		public void Dispose()
		{
			foreach (string dataFile in System.IO.Directory.GetFiles(Directory, "*.txt"))
				foreach (string cache in CacheFiles(dataFile))
					File.Delete(cache);
			System.IO.Directory.Delete(Directory, true);
		}
	}

	/// <summary>
	/// The campaign server stand-in from stubs/, on the configured port, for one test.
	/// </summary>
	public class CampaignServer : IDisposable
	{
		public const string Domain = "stand-in.test";
		private readonly Process process;
		private readonly StringBuilder log = new StringBuilder();

		public CampaignServer()
		{
			int port = Runner.ConfiguredPort();
			process = Runner.Start(Path.Combine(Runner.BinDirectory, "CampaignServer.exe"), new[] { port.ToString(), Domain }, Runner.BinDirectory);
			process.OutputDataReceived += (sender, line) => { lock (log) log.AppendLine(line.Data); };
			process.BeginOutputReadLine();
			for (int tries = 0; ; tries++)
			{
				try
				{
					new TcpClient("127.0.0.1", port).Close();
					return;
				}
				catch (SocketException)
				{
					if (tries == 100 || process.HasExited)
						throw;
					Thread.Sleep(100);
				}
			}
		}

		public string Log
		{
			get { lock (log) return log.ToString(); }
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill();
			process.WaitForExit();
		}
	}
}
