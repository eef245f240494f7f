/*
 * Starts a local campaign server process for each test that needs one and runs the program against
 * it. The tests check that production registers recipients on the configured list and writes the
 * addresses the service returns. They check that preview fills and then empties a separate preview
 * list, that a second run on the same data reads the cache, and that a missing server is reported.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PURLGenerator.Tests
{
	/// <summary>
	/// Runs against the campaign server stand-in on the configured port; the tests of one class
	/// run one at a time, so only one stand-in holds the port.
	/// </summary>
	public class OnlineTests
	{
		/// <summary>
		/// ONLINEPROD and ONLINEPREVIEW are always set opposite, and -preview matches them, so one
		/// flag picks the mode; the returned lines of csv.txt start with the header.
		/// </summary>
		private static string[] OnlineRun(Runner runner, string recipients, bool preview, params string[] output)
		{
			var parameters = Runner.Parameters();
			parameters["ONLINEPROD"] = (!preview).ToString();
			parameters["ONLINEPREVIEW"] = preview.ToString();
			Assert.Equal(0, runner.Run(new[] { "-dataSet", recipients, "-paramFile", runner.WriteParameters("params.txt", parameters), "-preview", preview.ToString() }.Concat(output).ToArray()));
			return File.ReadAllLines(Path.Combine(runner.Directory, "csv.txt"));
		}

		[Fact]
		public void OnlineProductionListHoldsTheServiceAddresses()
		{
			using (Runner runner = new Runner())
			using (CampaignServer server = new CampaignServer())
			{
				string recipients = runner.WriteRecipients("recipients.txt", "Mary", "Major", "Jo", "Smith");
				string[] table = OnlineRun(runner, recipients, false, "-outpurls", "purls.txt");
				// A header plus one row per recipient: two recipients give three lines.
				Assert.Equal(3, table.Length);
				// The address is the last tab-separated column of each row.
				string[] addresses = table.Skip(1).Select(row => row.Split('\t').Last()).ToArray();
				Assert.StartsWith("MaryMajor", addresses[0]);
				Assert.StartsWith("JoSmith", addresses[1]);
				// The addresses end with the server's domain rather than the parameters'
				// example.com, which shows that they came from the service.
				Assert.All(addresses, address => Assert.EndsWith("." + CampaignServer.Domain, address));
				Assert.Equal(addresses, File.ReadAllLines(Path.Combine(runner.Directory, "purls.txt"), Encoding.Unicode));
				Assert.Contains("into list [Spring mailing]", server.Log);
				// The run leaves exactly one cache file, named from the MD5 hash of the data file.
				Assert.Single(runner.CacheFiles(recipients));
			}
		}

		[Fact]
		public void OnlinePreviewEmptiesThePreviewList()
		{
			using (Runner runner = new Runner())
			using (CampaignServer server = new CampaignServer())
			{
				string recipients = runner.WriteRecipients("recipients.txt", "Al", "Bo");
				// Row 1 is Al's; the part of its address before the first dot is the name drawn in
				// the EPS.
				string[] row = OnlineRun(runner, recipients, true, "-output", runner.Write("output.txt", "al.eps"))[1].Split('\t');
				string eps = runner.Read("al.eps");
				Assert.Contains("(" + row.Last().Split('.')[0] + ") show", eps);
				Assert.Contains("(." + CampaignServer.Domain + ") show", eps);
				Assert.Contains("Found preview list [SmartStream Preview]", runner.Output);
				Assert.Contains("1 into list [SmartStream Preview]", server.Log);
				// The server log shows the preview list taking the one prospect and then being
				// cleared.
				Assert.Contains("1 from list [SmartStream Preview] id=", server.Log);

				// Production on the same file and settings still registers on the real list.
				OnlineRun(runner, recipients, false, "-outpurls", "purls.txt");
				// A preview run leaves no cache that a later production run uses.
				Assert.DoesNotContain("PURLGenerator use cache", runner.Output);
				Assert.Contains("1 into list [Spring mailing]", server.Log);
			}
		}

		[Fact]
		public void SecondRunReadsTheCache()
		{
			using (Runner runner = new Runner())
			{
				string recipients = runner.WriteRecipients("recipients.txt", "Mary", "Major");
				// The server is gone after this run, so the second run must succeed from the cache
				// alone.
				using (new CampaignServer())
					OnlineRun(runner, recipients, false, "-outpurls", "purls.txt");
				string first = runner.Read("purls.txt");
				File.Delete(Path.Combine(runner.Directory, "purls.txt"));

				OnlineRun(runner, recipients, false, "-outpurls", "purls.txt");
				Assert.Contains("PURLGenerator use cache", runner.Output);
				Assert.Equal(first, runner.Read("purls.txt"));
			}
		}

		[Fact]
		public void UnreachableServiceIsReported()
		{
			using (Runner runner = new Runner())
			{
				string recipients = runner.WriteRecipients("recipients.txt", "Mary", "Major");
				var parameters = Runner.Parameters();
				parameters["ONLINEPROD"] = "true";
				// No server is started, so the configured port goes unanswered and the run fails
				// with 255.
				Assert.Equal(255, runner.Run("-dataSet", recipients, "-paramFile", runner.WriteParameters("params.txt", parameters), "-preview", "false", "-outpurls", "purls.txt", "-error", "failure.log"));
				Assert.Contains("You are not connected to the Internet", runner.Read("failure.log"));
				Assert.False(runner.Exists("purls.txt"));
			}
		}
	}
}
