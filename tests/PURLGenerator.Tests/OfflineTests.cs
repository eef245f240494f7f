/*
 * Runs the built program with no campaign server, through Runner, and checks exit codes, error
 * logs, the Unicode address list and the EPS files as the parameters change; one test drives the
 * Arguments parser directly. Each test works in its own scratch directory, which Runner removes on
 * Dispose along with the cache files of its data files. An exit code of 255 marks a failed run.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CommandLine.Utility;
using Xunit;

namespace PURLGenerator.Tests
{
	public class OfflineTests
	{
		[Fact]
		public void NoArgumentsPrintsVersionAndTestConnectionMode()
		{
			using (Runner runner = new Runner())
			{
				// With no arguments the run fails, yet it still prints the version banner and the
				// test-connection notice.
				Assert.Equal(255, runner.Run());
				Assert.Contains("PURLGenerator 1.09", runner.Output);
				Assert.Contains("Test Connection mode", runner.Output);
			}
		}

		[Fact]
		public void MissingDataSetGoesToTheDefaultErrorLog()
		{
			using (Runner runner = new Runner())
			{
				string parameters = runner.WriteParameters("params.txt", Runner.Parameters());
				Assert.Equal(255, runner.Run("-paramFile", parameters, "-preview", "false", "-outpurls", "purls.txt"));
				// Read combines this name with the scratch directory, so the log is found there
				// only where the name is not rooted, as on Unix.
				Assert.Contains("Missing required parameter", runner.Read("C:\\PURLGenerator_Error.txt"));
			}
		}

		[Fact]
		public void CommandLineReadsEveryForm()
		{
			// After "-dataSet" a name is pending, so "/data/recipients.txt" is its value;
			// "/paramFile" then starts a new name. "--outpurls=purls.txt" splits at the '='.
			// "/error:C:\\log.txt" splits at the first ':' and keeps "C:\\log.txt". A trailing
			// "-preview" with no value becomes "true".
			Arguments arguments = new Arguments(new[] { "-dataSet", "/data/recipients.txt", "/paramFile", "params.txt", "--outpurls=purls.txt", "/error:C:\\log.txt", "-preview" });
			Assert.Equal("/data/recipients.txt", arguments["dataSet"]);
			Assert.Equal("params.txt", arguments["paramFile"]);
			Assert.Equal("purls.txt", arguments["outpurls"]);
			Assert.Equal("C:\\log.txt", arguments["error"]);
			Assert.Equal("true", arguments["preview"]);
			// An argument that was never given reads as null rather than throwing.
			Assert.Null(arguments["width"]);
		}

		[Fact]
		public void OfflineListHoldsAddressesOrTheFixedPassword()
		{
			using (Runner runner = new Runner())
			{
				// The leading space, apostrophe and hyphen check that only letters and digits
				// reach the address: " Mary Ann" and "O'Neil" give MaryAnnONeil.
				string recipients = runner.WriteRecipients("recipients.txt", " Mary Ann", "O'Neil", "Jo", "Smith-Lee");
				var parameters = Runner.Parameters();
				Assert.Equal(0, runner.Run("-dataSet", recipients, "-paramFile", runner.WriteParameters("params.txt", parameters), "-preview", "false", "-outpurls", "purls.txt"));
				byte[] list = File.ReadAllBytes(Path.Combine(runner.Directory, "purls.txt"));
				// The list begins with the UTF-16 little-endian byte order mark FF FE, and its
				// lines end with the platform's NewLine.
				Assert.Equal(new byte[] { 0xFF, 0xFE }, list.Take(2));
				Assert.Equal("MaryAnnONeil.example.com\r\nJoSmithLee.example.com\r\n".Replace("\r\n", System.Environment.NewLine), Encoding.Unicode.GetString(list, 2, list.Length - 2));

				// Preview selects ONLINEPREVIEW, which is false, so the run stays offline.
				parameters["ONLINEPROD"] = "true";
				// With USEPURL off and USEPASSWORD on, the list holds one password per recipient,
				// which offline is ABC123 for both rows.
				parameters["USEPURL"] = "false";
				parameters["USEPASSWORD"] = "true";
				Assert.Equal(0, runner.Run("-dataSet", recipients, "-paramFile", runner.WriteParameters("params.txt", parameters), "-preview", "true", "-outpurls", "passwords.txt"));
				Assert.Equal(new[] { "ABC123", "ABC123" }, File.ReadAllLines(Path.Combine(runner.Directory, "passwords.txt"), Encoding.Unicode));
			}
		}

		[Fact]
		public void OfflineEpsFollowsTheParameters()
		{
			using (Runner runner = new Runner())
			{
				string recipients = runner.WriteRecipients("recipients.txt", "Mary", "Major", "Jo", "Smith");
				string output = runner.Write("output.txt", "mary.eps\r\njo.eps");
				var parameters = Runner.Parameters();
				parameters["USEUNDERLINE"] = parameters["USEHILIGHT"] = parameters["USEPASSWORD"] = "true";
				// The colour parameters are percentages: 25 here is asserted below as 0.25 in
				// setcmykcolor.
				parameters["PURLFONTCOLORM"] = "25";
				// A locale with a decimal comma must not reach the PostScript numbers.
				runner.Language = "de_DE.UTF-8";
				// The -width and -height values become the bounding box 0 0 300 100; the second
				// run omits them and gets 0 0 0 0.
				Assert.Equal(0, runner.Run("-dataSet", recipients, "-paramFile", runner.WriteParameters("params.txt", parameters), "-preview", "false", "-output", output, "-width", "300", "-height", "100"));
				string mary = runner.Read("mary.eps");
				Assert.StartsWith("%!PS-Adobe-3.0 EPSF-3.0", mary);
				Assert.Contains("%%BoundingBox: 0 0 300 100", mary);
				// With highlighting on, the name part is drawn in the bold font at 14 and the dot
				// and domain in the regular font at 12.
				Assert.Contains("/Helvetica-Bold findfont 14 scalefont setfont\n(MaryMajor) show\n/Helvetica findfont 12 scalefont setfont\n(.example.com) show", mary.Replace("\r\n", "\n"));
				Assert.Contains("0 0.25 0 0 setcmykcolor", mary);
				Assert.Contains("10 17.6 lineto", mary);
				Assert.Contains("(ABC123) show", mary);
				Assert.Contains("(JoSmith) show", runner.Read("jo.eps"));

				// Turning all three options off removes the bold font, every fill and the
				// password, and the whole address is drawn in the regular font.
				parameters["USEUNDERLINE"] = parameters["USEHILIGHT"] = parameters["USEPASSWORD"] = "false";
				Assert.Equal(0, runner.Run("-dataSet", recipients, "-paramFile", runner.WriteParameters("params.txt", parameters), "-preview", "false", "-output", output));
				mary = runner.Read("mary.eps");
				Assert.Contains("%%BoundingBox: 0 0 0 0", mary);
				Assert.Contains("/Helvetica findfont 12 scalefont setfont\n(MaryMajor) show", mary.Replace("\r\n", "\n"));
				Assert.DoesNotContain("Helvetica-Bold", mary);
				Assert.DoesNotContain("fill", mary);
				Assert.DoesNotContain("ABC123", mary);
			}
		}

		[Fact]
		public void EpsBarcodeIsTheAddressQrCodeInTheGivenColours()
		{
			using (Runner runner = new Runner())
			{
				string recipients = runner.WriteRecipients("recipients.txt", "Mary", "Major", "Jo", "Smith");
				var parameters = Runner.Parameters();
				parameters["USEBARCODE"] = "true";
				parameters["CODESIZE"] = "72";
				parameters["CODESHIFTX"] = "200";
				parameters["CODESHIFTY"] = "30";
				parameters["CODECOLORC"] = "100"; parameters["CODECOLORM"] = "0"; parameters["CODECOLORY"] = "0"; parameters["CODECOLORK"] = "20";
				parameters["BGCODECOLORC"] = "0"; parameters["BGCODECOLORM"] = "0"; parameters["BGCODECOLORY"] = "20"; parameters["BGCODECOLORK"] = "0";
				Assert.Equal(0, runner.Run("-dataSet", recipients, "-paramFile", runner.WriteParameters("params.txt", parameters), "-preview", "false", "-output", runner.Write("output.txt", "mary.eps\r\njo.eps")));
				string mary = runner.Read("mary.eps");
				Assert.Contains("200 30 translate", mary);
				Assert.Contains("72 72 scale", mary);
				string[] image = Image(mary), other = Image(runner.Read("jo.eps"));
				// The image is 49 by 49: version 6's 41 modules plus a 4-module quiet zone on each
				// side.
				Assert.Equal(49 * 49, image.Length);
				// Each component becomes percent / 100 × 255 in two hex digits: C 100 gives FF,
				// and K 20 gives 51, which is 33 in hex; the background's Y 20 likewise gives
				// 00003300.
				const string stroke = "FF000033", background = "00003300";
				// Quiet zone, then the three finder patterns' outer corners and centres.
				Assert.All(Enumerable.Range(0, 49).SelectMany(i => new[] { image[i], image[3 * 49 + i], image[i * 49 + 3], image[48 * 49 + i] }), pixel => Assert.Equal(background, pixel));
				// Each index is row × 49 + column. 4 × 49 + 4 is the top-left finder's outer
				// corner, module (0,0), pushed in by the quiet zone. 7 × 49 + 7 is its centre,
				// module (3,3). Column 44 is 4 + 40, the top-right finder's outer edge, and 41 is
				// its centre.
				foreach (int corner in new[] { 4 * 49 + 4, 4 * 49 + 44, 44 * 49 + 4, 7 * 49 + 7, 7 * 49 + 41, 41 * 49 + 7 })
					Assert.Equal(stroke, image[corner]);
				// Module (1,1) lies on the light ring inside the finder, so it takes the
				// background colour.
				Assert.Equal(background, image[5 * 49 + 5]);
				// Jo's address differs from Mary's, so its QR image must differ too.
				Assert.NotEqual(image, other);
			}
		}

		/// <summary>
		/// The pixels of an EPS colorimage, each as its four components' hex digits.
		/// </summary>
		private static string[] Image(string eps)
		{
			// The greedy .* with Singleline takes everything from the first "{<" to the last ">}";
			// removing whitespace drops the line break after each row.
			string hex = Regex.Replace(Regex.Match(eps, @"\{<(.*)>\}", RegexOptions.Singleline).Groups[1].Value, @"\s", "");
			// Integer division drops any trailing digits that fall short of a whole 8-digit pixel.
			return Enumerable.Range(0, hex.Length / 8).Select(i => hex.Substring(i * 8, 8)).ToArray();
		}

		[Fact]
		public void FailuresGoToTheErrorArgumentsLog()
		{
			using (Runner runner = new Runner())
			{
				string recipients = runner.WriteRecipients("recipients.txt", "Mary", "Major");
				var parameters = Runner.Parameters();
				// Without DOMAIN the run fails inside main, and the message goes to the file named
				// by -error instead of the default log.
				parameters.Remove("DOMAIN");
				Assert.Equal(255, runner.Run("-dataSet", recipients, "-paramFile", runner.WriteParameters("params.txt", parameters), "-preview", "false", "-outpurls", "purls.txt", "-error", "failure.log"));
				Assert.Contains("There was an error in the main() function", runner.Read("failure.log"));

				// A data file that does not exist fails the run before any output is written, so
				// no purls.txt appears.
				Assert.Equal(255, runner.Run("-dataSet", "absent.txt", "-paramFile", runner.WriteParameters("params.txt", Runner.Parameters()), "-preview", "false", "-outpurls", "purls.txt", "-error", "failure.log"));
				Assert.Contains("There was an error reading the data file", runner.Read("failure.log"));
				Assert.False(runner.Exists("purls.txt"));
			}
		}
	}
}
