/*
 * Turns a tab-delimited recipient file into per-recipient personal addresses and passwords, then
 * writes either one EPS file per recipient or a single list file. Main reads the command line and
 * a key=value parameter file into static fields, which the helpers then read. It then picks online
 * or offline. Online, it tries a temp-folder cache keyed on the data file and settings. On a miss
 * it uploads the file over HTTP, registers it through the campaign service, downloads the result
 * table and caches it. Offline, it builds addresses from first and last names. Most helpers log a
 * message and end the process on failure, so they do not return to Main.
 */
using System;
using System.IO;
using System.Data;
using System.Net; 
using CommandLine.Utility; 
using System.Collections;
using System.Collections.Specialized;
using PURLGenerator.LWC;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Globalization;
using MindFireForDesignerSettings;
using adobe_color_picker_clone_part_1;

namespace PURLGenerator
{
	class PURLProgram
	{
		public static string programVersion = "1.09";
		public static string API_KEY;
		public static string API_URL;
		private static string PREVIEW_NAME = "SmartStream Preview";
		/// <summary>
		/// Used when no error argument is given, and also when required arguments are missing,
		/// before the error argument would be read.
		/// </summary>
		private static string CONST_DEFAULT_ERROR_LOG_PATH = "C:\\PURLGenerator_Error.txt";
		/// <summary>
		/// Main replaces this with API_KEY + "_" + campaign id + ".txt". The same name is the
		/// uploaded file's name and the last segment of the download address Main builds.
		/// </summary>
		private static string CONST_UPLOAD_FILENAME = "temp.txt";
		/// <summary>
		/// Main overwrites this with API_URL, so the upload and the download address both go to the
		/// API host.
		/// </summary>
		private static string CONST_HTTP_ADDRESS = "upload.example";
		private static string CONST_HTTP_UPLOAD_PATH = "/tools/tempUpload.jsp";
		private static string CONST_HTTP_DOWNLOAD_PATH = "/temp/";

		private static int CONST_LWC_CAMPAIGN_ID;
		private static string CONST_LWC_LIST_NAME;
		/// <summary>
		/// Relative to the working directory: downloadAndParsePURLs writes the downloaded table
		/// here, and Main then copies it into the cache.
		/// </summary>
		private static string CONST_LWC_LOCAL_RESULT_FILENAME = "csv.txt";
		public static string EPS_BOUNDING_HEIGHT;
		public static string EPS_BOUNDING_WIDTH;
		/// <summary>
		/// One output path per line of the output list file; entry i receives the EPS for recipient
		/// i.
		/// </summary>
		public static ArrayList EPS_LOCATIONS;

		/// <summary>
		/// writeErrorLog writes to this path, so it must be set before any error is logged.
		/// </summary>
		public static string ERROR_LOG_LOCATION;
		public static string PURL_DOMAIN;
		public static string OUTPURLS_FILENAME;
		/// <summary>
		/// Returns true only when getVersion returns a non-empty string; any exception, such as an
		/// unreachable endpoint, gives false. The client uses its default configured endpoint, not
		/// API_URL.
		/// </summary>
		private static bool connectedToInternet()
		{
			try
			{
				LWCServiceClient lwc = new LWCServiceClient();
				return lwc.getVersion().Length > 0;
			}
			catch (Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// Reads a tab-delimited result table and returns one two-item list per data row: [0]
		/// address, [1] password. The first line sets the column count. A later line with more
		/// fields makes Rows.Add throw, while a shorter line leaves the missing columns empty.
		/// </summary>
		private static ArrayList parsePURLs(string fileName)
		{
			try
			{

				DataTable dt = new DataTable();
				string line;
				using (TextReader txt = File.OpenText(fileName))
				{
					while ((line = txt.ReadLine()) != null)
					{
						string[] fields = line.Split('\t');
						if (dt.Columns.Count == 0)
							for (int i = 0; i < fields.Length; i++)
								dt.Columns.Add(new DataColumn("Column" + i, typeof(string)));
						dt.Rows.Add(fields);
					}
				}
				ArrayList al = new ArrayList();
				// The first line is a header; deleting a newly added row removes it from the
				// collection, so the loop sees data rows only. An empty file throws here and ends
				// in the catch.
				dt.Rows[0].Delete();
				foreach (DataRow dr in dt.Rows)
				{
					ArrayList alTemp = new ArrayList();
					// The address is the last column and the password is the third from last. A
					// table with fewer than three columns gives a negative index and exits through
					// the catch.
					alTemp.Add(dr[dr.ItemArray.Length - 1]);
					alTemp.Add(dr[dr.ItemArray.Length - 3]);
					al.Add(alTemp);
				}
				return al;
			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				writeErrorLog("There was an error trying to parse PURL file ");
				System.Environment.Exit(-1);
				return null;
			}
		}
		/// <summary>
		/// Downloads the service's output as UTF-8, saves it to the local result file and parses
		/// that copy. Main later copies the same local file into the cache.
		/// </summary>
		private static ArrayList downloadAndParsePURLs(string purlLocation)
		{
			try
			{
				byte[] data = new WebClient().DownloadData(purlLocation);
				String str = System.Text.Encoding.UTF8.GetString(data);
				System.IO.File.WriteAllText(CONST_LWC_LOCAL_RESULT_FILENAME, str);
				return parsePURLs(CONST_LWC_LOCAL_RESULT_FILENAME);
			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				writeErrorLog("There was an error trying to download the personalized URLs from the Contoso server. [" + purlLocation + "]");
				System.Environment.Exit(-1);
				return null;
			}
		}
		/// <summary>
		/// Builds a whole multipart/form-data body in memory, then sends it in one POST with an
		/// exact Content-Length and the current Windows credentials. The response is closed without
		/// reading its body.
		/// </summary>
		public static void UploadFilesToRemoteUrl(string url, string[] files, string fieldName, NameValueCollection nvc)
		{

			// The boundary is made unique per call from the current tick count in hex, so it is
			// unlikely to appear inside the file data.
			string boundary = "----------------------------" +
				DateTime.Now.Ticks.ToString("x");

			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.ContentType = "multipart/form-data; boundary=" +
				boundary;
			httpWebRequest.Method = "POST";
			httpWebRequest.KeepAlive = true;
			httpWebRequest.Credentials =
				System.Net.CredentialCache.DefaultCredentials;

			Stream memStream = new System.IO.MemoryStream();

			byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" +
				boundary + "\r\n");

			string formdataTemplate = "\r\n--" + boundary +
					"\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";

			// Plain form fields go first, each preceded by a boundary line; httpPURLFile passes an
			// empty collection, so none are written there.
			foreach (string key in nvc.Keys)
			{
				string formitem = string.Format(formdataTemplate, key, nvc[key]);
				byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
				memStream.Write(formitembytes, 0, formitembytes.Length);
			}

			memStream.Write(boundarybytes, 0, boundarybytes.Length);

			string headerTemplate =
				"Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" +
				" Content-Type: application/octet-stream\r\n\r\n";

			// For each file: a part header naming the field and file, the raw bytes copied in 1 KB
			// chunks, then a boundary line.
			for (int i = 0; i < files.Length; i++)
			{

				string header = string.Format(headerTemplate, fieldName, files[i]);
				byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);

				memStream.Write(headerbytes, 0, headerbytes.Length);

				FileStream fileStream = new FileStream(files[i],
					FileMode.Open, FileAccess.Read);
				byte[] buffer = new byte[1024];

				int bytesRead = 0;

				while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length))
					!= 0)
				{

					memStream.Write(buffer, 0, bytesRead);

				}

				memStream.Write(boundarybytes, 0, boundarybytes.Length);
				fileStream.Close();
			}

			// The body is buffered completely first so its length is known before
			// GetRequestStream, which needs ContentLength already set.
			httpWebRequest.ContentLength = memStream.Length;
			Stream requestStream = httpWebRequest.GetRequestStream();

			memStream.Position = 0;
			byte[] tempBuffer = new byte[memStream.Length];
			memStream.Read(tempBuffer, 0, tempBuffer.Length);
			memStream.Close();
			requestStream.Write(tempBuffer, 0, tempBuffer.Length);
			requestStream.Close();

			WebResponse webResponse = httpWebRequest.GetResponse();
			webResponse.Close();
		}
		/// <summary>
		/// Sends the data file to the upload path under the name held in CONST_UPLOAD_FILENAME. The
		/// server sees the copy's name, so the download address Main builds can be predicted.
		/// </summary>
		private static void httpPURLFile(string PURLFileName)
		{
			try
			{
				string url = "http://" + CONST_HTTP_ADDRESS + CONST_HTTP_UPLOAD_PATH;
				Console.WriteLine("url=" + url);
				NameValueCollection nvc = new NameValueCollection();
				string[] files = new string[1];
				files[0] = CONST_UPLOAD_FILENAME;
				// File.Copy without overwrite throws if the target exists, so a leftover copy is
				// deleted first; File.Delete does nothing when the file is missing.
				File.Delete(CONST_UPLOAD_FILENAME);
				File.Copy(PURLFileName, CONST_UPLOAD_FILENAME);
				UploadFilesToRemoteUrl(url, files, "fileUpload", nvc);
				File.Delete(CONST_UPLOAD_FILENAME);
				
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message.ToString());
				Console.WriteLine(e.StackTrace.ToString());
				writeErrorLog("There was an error trying to HTTP UPLOAD your personalized URL file to Contoso.");
				System.Environment.Exit(-1);
			}
		}

		/// <summary>
		/// Offline address builder: trims both names, joins them and strips only the listed
		/// characters, keeping case. For example, "Mary Ann" and "O'Neil" become "Mary AnnO'Neil",
		/// then "MaryAnnONeil". A null name throws and exits through the catch.
		/// </summary>
		private static string generatePURL(string strFirstName, string strLastName)
		{
			try
			{
				string temp = strFirstName.Trim() + strLastName.Trim();
				temp = temp.Replace(" ", "");
				temp = temp.Replace("'", "");
				temp = temp.Replace(":", "");
				temp = temp.Replace(";", "");
				temp = temp.Replace(".", "");
				temp = temp.Replace("_", "");
				temp = temp.Replace("\"", "");
				temp = temp.Replace("+", "");
				temp = temp.Replace("-", "");
				temp = temp.Replace("*", "");
				temp = temp.Replace("(", "");
				temp = temp.Replace(")", "");
				temp = temp.Replace("!", "");
				temp = temp.Replace("~", "");
				temp = temp.Replace("@", "");
				temp = temp.Replace("#", "");
				temp = temp.Replace("$", "");
				temp = temp.Replace("%", "");
				temp = temp.Replace("^", "");
				temp = temp.Replace("&", "");
				temp = temp.Replace("=", "");
				temp = temp.Replace("[", "");
				temp = temp.Replace("]", "");
				temp = temp.Replace("{", "");
				temp = temp.Replace("}", "");
				temp = temp.Replace(">", "");
				temp = temp.Replace("<", "");
				temp = temp.Replace(",", "");
				return temp;
			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				writeErrorLog("There was an error trying to generate a personalized URL in offline mode.");
				System.Environment.Exit(-1);
				return null;
			}
		}

		/// <summary>
		/// Each byte becomes two uppercase hex digits, high half first, so the result is twice the
		/// input length.
		/// </summary>
		public static string HexStr(byte[] data)
		{
			// hex representation of bytes
			char[] hex = new char[] {'0','1','2','3','4','5','6','7','8','9', 
								 'A', 'B', 'C', 'D', 'E', 'F'};
			int i = 0, j = 0, imax = data.Length;
			char[] retVal = new char[imax * 2];

			while (i < imax)
			{
				byte b = data[i++];
				// For example, byte 63 gives 63/16 = 3 and 63%16 = 15, producing "3F".
				retVal[j++] = hex[b / 16];
				retVal[j++] = hex[b % 16];
			}

			return new string(retVal, 0, retVal.Length);

		}

		/// <summary>
		/// Reads the whole file into memory and returns its MD5 hash as 32 hex characters, so the
		/// cache key follows the file's content, not its name.
		/// </summary>
		public static string MD5File(string filename)
		{
			byte[] b = File.ReadAllBytes(filename);

			// hash bytes
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] hashBytes = md5.ComputeHash(b);

			// Convert the hashed bytes to a string (base 16)
			return HexStr(hashBytes);
		}

		//on alloue un nom de fichier cache pour chaque resultats serveur
		// /tmp/$MD5($datafile)_$SHA256($apikey_$apiurl_$listName_$campaignid_$preview).cache
		public static string getCacheFileName(string datafile, bool preview)
		{
			// The name combines the data file's content hash with a SHA-256 hash of the API key,
			// API URL, list name, campaign ID and preview flag. Changing either the file or any of
			// these settings makes a new name, so old results are not reused.
			string tmp = Path.GetTempPath();

			//datafile
			string md5datafile = MD5File(datafile);

			//passkey_apiurl_listname_campaignid_preview
			string longtext = API_KEY + "_" + API_URL + "_" + CONST_LWC_LIST_NAME + "_" + CONST_LWC_CAMPAIGN_ID + "_" + preview;
			SHA256 sha = new SHA256Managed();
			string hashparams = HexStr(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(longtext)));

			return tmp + md5datafile + "_" + hashparams + ".cache";
		}

		public static void createCache(string datafile, string outputFile, bool preview)
		{
			string file = getCacheFileName(datafile, preview);
			// File.Copy without overwrite throws if the cache file exists; Main calls this only
			// after getFromCache found no file under the same name.
			File.Copy(outputFile, file);
		}
		public static ArrayList getFromCache(string datafile, bool preview)
		{
			// Returns null on a miss. On a hit it parses the cached copy of the service's table,
			// so the result has the same shape as a fresh download.
			string file = getCacheFileName(datafile, preview);
			if(File.Exists(file)){
				Console.WriteLine("PURLGenerator use cache");
				return parsePURLs(file);
			}else return null;
		}

		/// <summary>
		/// Returns 0 on success and -1 on handled failures in Main itself. Helpers that fail end
		/// the process with -1 themselves.
		/// </summary>
		public static int Main(string[] args)
		{

			Console.WriteLine("PURLGenerator " + programVersion);

			// With no arguments, only the version line and mode message are printed and -1 is
			// returned; nothing else runs.
			if (args.Length == 0)
			{
				Console.WriteLine("Test Connection mode");
				return -1;
			}

			try
			{
				Arguments CommandLine = new Arguments(args);

				// The error log path is set to the default here because the error argument has not
				// been read yet.
				if (CommandLine["dataSet"] == null || CommandLine["paramFile"] == null)
				{
					ERROR_LOG_LOCATION = CONST_DEFAULT_ERROR_LOG_PATH;
					writeErrorLog("Missing required parameter for the PURL Generator program.  Please ensure all parameters are being passed.  Required parameters are, OUTPUT, DATA SET, PARAMETERS FILE");
					return -1;
				}
				if(CommandLine["outpurls"]!=null){
					OUTPURLS_FILENAME = CommandLine["outpurls"];
					Console.Write("outpurls=[" + OUTPURLS_FILENAME+"]");
				}else OUTPURLS_FILENAME = null;

				if (CommandLine["error"] != null)
					ERROR_LOG_LOCATION = CommandLine["error"];
				else
					ERROR_LOG_LOCATION = CONST_DEFAULT_ERROR_LOG_PATH;

				// Width and height stay "0" in list mode; they are only used in the EPS bounding
				// box.
				EPS_BOUNDING_WIDTH = "0";
				if (OUTPURLS_FILENAME == null)
				if (CommandLine["width"] != null)
					EPS_BOUNDING_WIDTH = CommandLine["width"];
				
				EPS_BOUNDING_HEIGHT = "0";
				if (OUTPURLS_FILENAME == null)
				if (CommandLine["height"] != null)
					EPS_BOUNDING_HEIGHT = CommandLine["height"];

				if (OUTPURLS_FILENAME == null)
				{
					setEPSOutputLocations(CommandLine["output"]);

					Console.Write("\n\nParameters: [Output = " + CommandLine["output"] + "], [Error = " + CommandLine["error"] + "], [Data Set = " + CommandLine["dataSet"] + "], [Parameters File = " + CommandLine["paramFile"] + "], [Width = " + CommandLine["width"] + "], [Height = " + CommandLine["height"] + "]\n\n");
				}else
				{
					Console.Write("\n\nParameters: [Outpurls = " + CommandLine["outpurls"] + "], [Error = " + CommandLine["error"] + "], [Data Set = " + CommandLine["dataSet"] + "], [Parameters File = " + CommandLine["paramFile"] + "]\n\n");
				}

				// Parameter names are upper-cased by readParametersFile, so the lookups below use
				// upper case. A missing key returns null from the Hashtable, and ToString then
				// throws into the catch.
				Hashtable htParamsFile = readParametersFile(CommandLine["paramFile"].Trim());


				API_KEY = htParamsFile["APIKEY"].ToString();
				API_URL = htParamsFile["APIURL"].ToString();
				CONST_HTTP_ADDRESS = API_URL;

				CONST_LWC_CAMPAIGN_ID = int.Parse(htParamsFile["CAMPAIGNID"].ToString());
				CONST_LWC_LIST_NAME = htParamsFile["LISTNAME"].ToString();
				PURL_DOMAIN = htParamsFile["DOMAIN"].ToString();

				CONST_UPLOAD_FILENAME = API_KEY + "_" + CONST_LWC_CAMPAIGN_ID + ".txt";


				// mode true means online. The checks reduce to: with preview "true", ONLINEPREVIEW
				// decides; with preview "false", ONLINEPROD decides. For example, preview=false,
				// ONLINEPROD=true gives online. Values other than exactly "true" or "false" match
				// no check and keep the default, online.
				bool mode = true;
				string onlinePreview=htParamsFile["ONLINEPREVIEW"].ToString().Trim().ToLower();
				string onlineProd=htParamsFile["ONLINEPROD"].ToString().Trim().ToLower();

				string usePassword = htParamsFile["USEPASSWORD"].ToString().Trim().ToLower();

				// The preview argument must be present; when it is missing, ToString throws and
				// Main logs its generic error.
				string prev = CommandLine["preview"].ToString().Trim().ToLower();

				if (prev == "true" && onlineProd == "false" && (onlinePreview == "false"))
					mode = false;

				if (prev == "false" && onlineProd == "false" && (onlinePreview == "false"))
					mode = false;

				if (prev == "true" && onlineProd == "false" && (onlinePreview == "true"))
					mode = true;

				if (prev == "false" && onlineProd == "false" && (onlinePreview == "true"))
					mode = false;


				if (prev == "true" && onlineProd == "true" && (onlinePreview == "false"))
					mode = false;

				if (prev == "false" && onlineProd == "true" && (onlinePreview == "false"))
					mode = true;

				if (prev == "true" && onlineProd == "true" && (onlinePreview == "true"))
					mode = true;

				if (prev == "false" && onlineProd == "true" && (onlinePreview == "true"))
					mode = true;

				
				if (mode)
				{
					string fileName = CommandLine["dataSet"];

					//on regarde d'abord si on a un cache avant de faire le transfert HTTP et les appels SOAP
					ArrayList alPURLS = getFromCache(fileName, (prev=="true"));
	
					// Online steps run in a fixed order: check connectivity, upload the file,
					// register it with the service, download the results, then cache them. Each
					// step relies on the previous one's side effects.
					if (alPURLS == null)
					{
						Console.WriteLine("Online mode: testing internet start");
						//testing internet
						if (!connectedToInternet())
						{
							writeErrorLog("You are not connected to the Internet.  You must change the mode to Offline.");
							System.Environment.Exit(-1);
						}

						//uploading file to the remote server
						Console.WriteLine("Http uploading ...");
						httpPURLFile(fileName);
	
						// Built from the same host and file name that httpPURLFile used, so the
						// service can fetch the file just uploaded.
						string fileAddress = "http://" + CONST_HTTP_ADDRESS + CONST_HTTP_DOWNLOAD_PATH + CONST_UPLOAD_FILENAME;
						//uploading prospects to the campaign service
						string purlLocation = uploadProspects(API_URL, API_KEY, fileAddress, (prev=="true"));
	
						//downloading personalized URLs
						alPURLS = downloadAndParsePURLs(purlLocation);

						createCache(fileName,CONST_LWC_LOCAL_RESULT_FILENAME, (prev=="true"));
					}

					if (OUTPURLS_FILENAME != null){
						
						// List mode writes passwords instead of addresses only when USEPURL is
						// "false" and USEPASSWORD is "true".
						bool bUsePassWith_PURLS = false;
						if( htParamsFile["USEPURL"].ToString().Trim().ToLower() == "false" && usePassword.Trim().ToLower() == "true")
						{
							bUsePassWith_PURLS = true;
						}
						Console.WriteLine("New mode write outpurls ["+OUTPURLS_FILENAME+"] " + bUsePassWith_PURLS);
						writeOutPurlsFile(alPURLS, OUTPURLS_FILENAME, bUsePassWith_PURLS);
					}
					else writeEPSFiles(alPURLS, htParamsFile,usePassword);
				}
				else
				{

					// Offline addresses come from the name columns, and every entry gets the same
					// fixed password.
					ArrayList alPURLS = parseLocalFile(CommandLine["dataSet"]);
					if (OUTPURLS_FILENAME != null){
						
						bool bUsePassWith_PURLS = false;
						if( htParamsFile["USEPURL"].ToString().Trim().ToLower() == "false" && usePassword.Trim().ToLower() == "true")
						{
							bUsePassWith_PURLS = true;
						}
						Console.WriteLine("New mode write outpurls [" + OUTPURLS_FILENAME + "] " + bUsePassWith_PURLS);
						writeOutPurlsFile(alPURLS, OUTPURLS_FILENAME, bUsePassWith_PURLS);
					}
					else writeEPSFiles(alPURLS, htParamsFile,usePassword);
				}

			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				writeErrorLog("There was an error in the main() function of PURL Generator.  Please contact your support specialist.");
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Reads the same tab-delimited format as parsePURLs, but returns [generated address, fixed
		/// password] pairs built from the name columns.
		/// </summary>
		private static ArrayList parseLocalFile(string filename)
		{
			try
			{
				DataTable dt = new DataTable();
				string line;
				using (TextReader txt = File.OpenText(filename))
				{
					while ((line = txt.ReadLine()) != null)
					{
						string[] fields = line.Split('\t');
						if (dt.Columns.Count == 0)
							for (int i = 0; i < fields.Length; i++)
								dt.Columns.Add(new DataColumn("Column" + i, typeof(string)));
						dt.Rows.Add(fields);
					}
				}
				ArrayList al = new ArrayList();
				int columnFirstName = 0;
				int columnLastName = 1;
				// The header row chooses the name columns by case-insensitive match, defaulting to
				// columns 0 and 1. If a name appears twice, the later column wins.
				DataRow dr1 = dt.Rows[0];
				for(int i=0;i<dr1.ItemArray.Length;i++){
					if (dr1[i].ToString().Trim().ToLower() == "firstname")
						columnFirstName = i;
					if (dr1[i].ToString().Trim().ToLower() == "lastname")
						columnLastName = i;
				}
				dt.Rows[0].Delete();
				foreach (DataRow dr in dt.Rows)
				{
					string purl = generatePURL(dr[columnFirstName].ToString(), dr[columnLastName].ToString());
					ArrayList alTemp = new ArrayList();
					// For example, names "Jo" and "Smith" with domain "example.com" give
					// "JoSmith.example.com".
					alTemp.Add(purl+"."+PURL_DOMAIN);
					alTemp.Add("ABC123");
					al.Add(alTemp);
				}
				return al;
			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				writeErrorLog("There was an error reading the data file with first name and last name in it.  Please make sure your list is tab delimited andthat the first field is FIRSTNAME and that the second field is LASTNAME.");
				System.Environment.Exit(-1);
				return null;
			}
		}

		/// <summary>
		/// Returns a table of upper-cased names to trimmed values. Lines are split on CRLF only,
		/// and a line counts only if '=' appears after its first character.
		/// </summary>
		private static Hashtable readParametersFile(string filename)
		{
			Hashtable htParams = new Hashtable();
			try
			{
				StreamReader sr = new StreamReader(filename);
				string alltext = sr.ReadToEnd();
				sr.Close();
				string[] lines = alltext.Split(new String[] { "\r\n" }, StringSplitOptions.None);
				for (int i = 0; i < lines.Length; i++)
				{
					if (lines[i].IndexOf("=") > 0)
					{
						// Split on every '=', so the value is the text between the first and
						// second '='.
						string[] insideLine = lines[i].Trim().Split('=');
						string name = insideLine[0].Trim().ToUpper();
						string value = insideLine[1].Trim();
						// A repeated name makes Hashtable.Add throw, which logs an error and ends
						// the process.
						htParams.Add(name, value);
					}
				}
				return htParams;
			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				writeErrorLog("There was an error reading the parameters file for PURL Generator.");
				System.Environment.Exit(-1);
				return null;
			}
		}

		/// <summary>
		/// The output argument names a file listing one EPS path per line; writeEPSFiles pairs line
		/// i with recipient i. Too few lines make writeEPSFiles fail at the first missing index.
		/// </summary>
		private static void setEPSOutputLocations(string filename)
		{
			try
			{
				StreamReader sr = new StreamReader(filename);
				string alltext = sr.ReadToEnd();
				sr.Close();
				// Splitting on CRLF keeps empty entries, so a trailing newline adds an empty path
				// after the real ones.
				string[] lines = alltext.Split(new String[] { "\r\n" }, StringSplitOptions.None);
				EPS_LOCATIONS = new ArrayList();
				for (int i = 0; i < lines.Length; i++)
				{
					EPS_LOCATIONS.Add(lines[i]);
				}
			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				writeErrorLog("There was an error reading the output location for EPS files.");
				System.Environment.Exit(-1);
			}
		}

		/// <summary>
		/// Finds the first list named PREVIEW_NAME in the campaign and deletes its prospects.
		/// Errors are only printed, so a failure here does not stop the run.
		/// </summary>
		private static void clearPreviewList(string apiURL, string apiKey)
		{
			Console.WriteLine("ClearPreviewList");
			try
			{
				LWCServiceClient client = new LWCServiceClient();
				Uri ur = new Uri("http://" + apiURL + "/services/LWC");
				client.Endpoint.ListenUri = ur;
				EndpointAddress ea = new EndpointAddress("http://" + apiURL + "/services/LWC");
				client.Endpoint.Address = ea;
				CampaignLists cl = client.getLists(apiKey, (uint)CONST_LWC_CAMPAIGN_ID);
				if (cl != null)
				{
					for (int i = 0; i < cl.data.Length; i++)
					{
						if (cl.data[i].listName.Equals(PREVIEW_NAME))
						{
							//FOUND previewList
							Console.WriteLine("Found preview list [" + cl.data[i].listName + "] id=" + cl.data[i].listID);
							// Called after insertProspects has returned its output location, so
							// the preview list is emptied only after its results exist.
							LWC.DeleteResult dr = client.deleteProspects(apiKey, (uint)CONST_LWC_CAMPAIGN_ID, cl.data[i].listID, "");
							Console.WriteLine("" + dr.errorID);
							break;
						}
					}
				}
				else
					Console.Write("Warning! no preview list found");
			}
			catch (Exception ee)
			{
				Console.Write(ee.Message.ToString());
				Console.Write(ee.StackTrace.ToString());
			}
		}
		private static string uploadProspects(string apiURL, string apiKey, string urlfile,bool flgPreview)
		{
			try
			{
				LWCServiceClient client = new LWCServiceClient();
				Uri ur = new Uri("http://" + apiURL + "/services/LWC");
				client.Endpoint.ListenUri = ur;
				EndpointAddress ea = new EndpointAddress("http://" + apiURL + "/services/LWC");
				client.Endpoint.Address = ea;
				Credential wcc = new Credential();
				wcc.user = "";
				wcc.password = "";

				string listName = CONST_LWC_LIST_NAME;
				if (flgPreview)
				{
					Console.WriteLine("Preview Mode");
					listName = PREVIEW_NAME;
				}
				string ret = client.insertProspects(apiKey, (uint)CONST_LWC_CAMPAIGN_ID, listName, urlfile, wcc, "TXT","asd@asd.com").outputLocation.ToString();
				Console.WriteLine(ret);

				if (flgPreview)
				{
					clearPreviewList(apiURL, apiKey);
				}
				return ret;
			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				writeErrorLog("There was an error transfering the personalized URL file to LookWho'sClicking.");
				System.Environment.Exit(-1);
				return null;
			}
		}

		/// <summary>
		/// Returns defaultValue for null, empty or non-numeric input; for example, "abc" with
		/// default 0 gives 0.
		/// </summary>
		private static int getInt(object data,int defaultValue) {
			if (data == null || data.ToString() == "")
				return defaultValue;
			else
			try{
				return System.Convert.ToInt32(data.ToString());
			}
			catch (Exception) { }
			return defaultValue;
		}

		private static string getString(object data,string defaultValue) {
			if (data == null || data.ToString() == "")
				return defaultValue;
			else return data.ToString();
		}

		/// <summary>
		/// Only "true", in any case and with surrounding spaces, gives true; any other non-empty
		/// text gives false.
		/// </summary>
		private static bool getBool(object data,bool defaultValue) {
			if (data == null || data.ToString() == "")
				return defaultValue;
            else return data.ToString().Trim().ToLower() == "true";
		}
		/// <summary>
		/// Turns a percentage into a 0–1 fraction, for example "25" into "0.25". A missing key
		/// gives null and throws.
		/// </summary>
		private static string getPercentageValue(object obj)
		{
			return (double.Parse(obj.ToString()) / 100.0).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Writes one line per recipient, containing either the password or the address, in the
		/// order of alPURLS.
		/// </summary>
		private static void writeOutPurlsFile(ArrayList alPURLS,string fileName, bool writePasswords)
		{
			string filename = fileName.Trim();
			string fileContent = "";
			try
			{

				for (int i = 0; i < alPURLS.Count; i++)
				{
					ArrayList alTemp = (ArrayList)alPURLS[i];
					string purl = alTemp[0].ToString();
					string password = alTemp[1].ToString();
					if (writePasswords)
					{
						fileContent += password;
					}
					else
					{
						fileContent += purl;
					}
					fileContent += Environment.NewLine;
				}
				// Encoding.Unicode writes UTF-16 with a byte-order mark.
				File.WriteAllText(filename, fileContent, System.Text.Encoding.Unicode);
			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				string error="There was an error trying to generate the ourpurls files after personalized URLs had been created.\n";
				error+=e.Message.ToString()+"\n";
				error+=e.StackTrace.ToString()+"\n";

				writeErrorLog(error);
				System.Environment.Exit(-1);
			}
		}
		/// <summary>
		/// Builds one PostScript template with placeholder tokens from the parameters. For each
		/// recipient it replaces the tokens in a copy and writes that copy to the matching
		/// EPS_LOCATIONS path. Any failure logs an error and exits.
		/// </summary>
		private static void writeEPSFiles(ArrayList alPURLS, Hashtable htParams, string usePassword)
		{
			ArrayList alOutput = null;
			try
			{
				//Setting parameters

				int PURLTEXTSHIFTX = System.Convert.ToInt32(htParams["PURLTEXTSHIFTX"]);
				// Convert.ToInt32 returns 0 for a missing key (null), whereas a missing font name
				// or color throws when ToString is called.
				int PURLTEXTSHIFTY = System.Convert.ToInt32(htParams["PURLTEXTSHIFTY"]);
				int PURLTEXTMAXLENGTH = System.Convert.ToInt32(htParams["PURLTEXTMAXLENGTH"]);
				string PURLFONTNAME = htParams["PURLFONTNAME"].ToString();
				string PURLHLFONTNAME = getString(htParams["PURLHLFONTNAME"], "");

				string PURLFONTCOLORC = getPercentageValue(htParams["PURLFONTCOLORC"]);
				string PURLFONTCOLORM = getPercentageValue(htParams["PURLFONTCOLORM"]);
				string PURLFONTCOLORY = getPercentageValue(htParams["PURLFONTCOLORY"]);
				string PURLFONTCOLORK = getPercentageValue(htParams["PURLFONTCOLORK"]);

				int PURLFONTSIZE = System.Convert.ToInt32(htParams["PURLFONTSIZE"]);
				int PURLHLFONTSIZE = getInt(htParams["PURLHLFONTSIZE"], 0);
				int PASSTEXTSHIFTX = System.Convert.ToInt32(htParams["PASSTEXTSHIFTX"]);
				int PASSTEXTSHIFTY = System.Convert.ToInt32(htParams["PASSTEXTSHIFTY"]);
				int PASSTEXTMAXLENGTH = System.Convert.ToInt32(htParams["PASSTEXTMAXLENGTH"]);
				string PASSFONTNAME = htParams["PASSFONTNAME"].ToString();

				string PASSFONTCOLORC = getPercentageValue(htParams["PASSFONTCOLORC"]);
				string PASSFONTCOLORM = getPercentageValue(htParams["PASSFONTCOLORM"]);
				string PASSFONTCOLORY = getPercentageValue(htParams["PASSFONTCOLORY"]);
				string PASSFONTCOLORK = getPercentageValue(htParams["PASSFONTCOLORK"]);


				int PASSFONTSIZE = System.Convert.ToInt32(htParams["PASSFONTSIZE"]);

				
				string UNDERLINEWIDTH = getString(htParams["UNDERLINEWIDTH"],"1");
				string UNDERLINEHEIGHT = getString(htParams["UNDERLINEHEIGHT"],"-1");

				bool USEUNDERLINE = getBool(htParams["USEUNDERLINE"],false);
				bool USEHILIGHT = getBool(htParams["USEHILIGHT"], false);

				bool USEBARCODE = getBool(htParams["USEBARCODE"],false);
				bool USEPURL = getBool(htParams["USEPURL"], true);

				//Setting EPS basic stuff
				string epsData = "%!PS-Adobe-3.0 EPSF-3.0" + Environment.NewLine;
				// The bounding box always starts at 0 0; its size is the width and height from the
				// command line, "0" when not given.
				epsData += "%%BoundingBox: 0 0 " + EPS_BOUNDING_WIDTH + " " + EPS_BOUNDING_HEIGHT + Environment.NewLine;
				
				if (USEPURL)
				{

					epsData += PURLTEXTSHIFTX + " " + PURLTEXTSHIFTY + " moveto" + Environment.NewLine;
					epsData += PURLFONTCOLORC + " " + PURLFONTCOLORM + " " + PURLFONTCOLORY + " " + PURLFONTCOLORK + " setcmykcolor" + Environment.NewLine;
					// The name part is drawn in the highlight font when enabled. The font is then
					// reset so the domain part is always drawn in the normal font.
					if (USEHILIGHT)
						epsData += "/" + PURLHLFONTNAME + " findfont " + PURLHLFONTSIZE + " scalefont setfont" + Environment.NewLine;
					else
						epsData += "/" + PURLFONTNAME + " findfont " + PURLFONTSIZE + " scalefont setfont" + Environment.NewLine;
					epsData += "(REPLACE_NAME) show" + Environment.NewLine;
					epsData += "/" + PURLFONTNAME + " findfont " + PURLFONTSIZE + " scalefont setfont" + Environment.NewLine;
					epsData += "(REPLACE_DOMAIN) show" + Environment.NewLine;

					// Draws a filled bar under the text, from its end back to the start x. With
					// font size 12 it spans from y-1.2 to y-2.4 below the baseline.
					if (USEUNDERLINE)
					{
						epsData += "0 -" + (PURLFONTSIZE / 10.0).ToString(CultureInfo.InvariantCulture) + " rmoveto" + Environment.NewLine;
						epsData += "0 -" + (PURLFONTSIZE / 10.0).ToString(CultureInfo.InvariantCulture) + " rlineto" + Environment.NewLine;
						epsData += PURLTEXTSHIFTX + " " + (PURLTEXTSHIFTY - (PURLFONTSIZE / 5.0)).ToString(CultureInfo.InvariantCulture) + " lineto" + Environment.NewLine;
						epsData += "0 " + (PURLFONTSIZE / 10.0).ToString(CultureInfo.InvariantCulture) + " rlineto" + Environment.NewLine;
						epsData += "fill" + Environment.NewLine;
					}
				}

				// The password block is added only when USEPASSWORD is "true".
				if (usePassword.Trim().ToLower() == "true")
				{
					epsData += PASSTEXTSHIFTX + " " + PASSTEXTSHIFTY + " moveto" + Environment.NewLine;
					epsData += PASSFONTCOLORC + " " + PASSFONTCOLORM + " " + PASSFONTCOLORY + " " + PASSFONTCOLORK + " setcmykcolor" + Environment.NewLine;
					epsData += "/" + PASSFONTNAME + " findfont " + PASSFONTSIZE +" scalefont setfont" + Environment.NewLine;
					epsData += "(REPLACE_PASS) show" + Environment.NewLine;
				}
				if (USEBARCODE)
				{
					int BARCODESIZE = System.Convert.ToInt32(htParams["CODESIZE"]);
					int BARCODESHIFTX = System.Convert.ToInt32(htParams["CODESHIFTX"]);
					int BARCODESHIFTY = System.Convert.ToInt32(htParams["CODESHIFTY"]);

					epsData += BARCODESHIFTX + " " + BARCODESHIFTY + " translate" + Environment.NewLine;
					epsData += BARCODESIZE + " " + BARCODESIZE + " scale" + Environment.NewLine;
					// A 49×49 image with 8 bits per component and four components; the hex data
					// replaces REPLACE_IMAGE for each recipient.
					epsData += "49 49 8 [49 0 0 -49 0 49] {<" + Environment.NewLine;

					epsData += "REPLACE_IMAGE" + Environment.NewLine;

					epsData += ">} false 4 colorimage" + Environment.NewLine;


				}

				epsData += "%%EOF";


				//Generating the URLS
				alOutput = new ArrayList();
				for (int i = 0; i < alPURLS.Count; i++)
				{
					ArrayList alTemp = (ArrayList)alPURLS[i];
                    string purl = alTemp[0].ToString();

					// The address splits at its first dot. For example, "jsmith.example.com" gives
					// name "jsmith" and domain ".example.com", dot included.
					string nameEps = purl.Split('.')[0];
					string remain=purl.Substring(nameEps.Length);

					// Strings are immutable, so each recipient starts from the same untouched
					// template.
					string epsDataTemp = epsData;

					if (USEPURL)
					{
						epsDataTemp = epsDataTemp.Replace("REPLACE_PURL", purl);
						epsDataTemp = epsDataTemp.Replace("REPLACE_NAME", nameEps);
						epsDataTemp = epsDataTemp.Replace("REPLACE_DOMAIN", remain);
					}
					if (usePassword.Trim().ToLower() == "true")
					{
						epsDataTemp = epsDataTemp.Replace("REPLACE_PASS", alTemp[1].ToString());
					}
					// Barcode colors come from percentages, like the text colors. The image data
					// is built from the full address and these two colors.
					if (USEBARCODE)
					{
						//Color code
						AdobeColors.CMYK cmykBarStroke = new AdobeColors.CMYK();
						cmykBarStroke.C = double.Parse(htParams["CODECOLORC"].ToString())/100.0;
						cmykBarStroke.M = double.Parse(htParams["CODECOLORM"].ToString())/100.0;
						cmykBarStroke.Y = double.Parse(htParams["CODECOLORY"].ToString())/100.0;
						cmykBarStroke.K = double.Parse(htParams["CODECOLORK"].ToString())/100.0;


						AdobeColors.CMYK cmykBarBG = new AdobeColors.CMYK();
						cmykBarBG.C = double.Parse(htParams["BGCODECOLORC"].ToString())/100.0;
						cmykBarBG.M = double.Parse(htParams["BGCODECOLORM"].ToString())/100.0;
						cmykBarBG.Y = double.Parse(htParams["BGCODECOLORY"].ToString())/100.0;
						cmykBarBG.K = double.Parse(htParams["BGCODECOLORK"].ToString())/100.0;

						string eps_imgdata = Editor.createPostScriptImageData(purl, cmykBarStroke, cmykBarBG);
						epsDataTemp = epsDataTemp.Replace("REPLACE_IMAGE", eps_imgdata);
					}

					// Recipient i's EPS goes to output line i, trimmed; an existing file is
					// overwritten.
					string modifLocation = EPS_LOCATIONS[i].ToString().Trim();
					File.WriteAllText(modifLocation, epsDataTemp);
					alOutput.Add(modifLocation);

				}

			}
			catch (Exception e)
			{
				Console.Write(e.Message.ToString());
				Console.Write(e.StackTrace.ToString());
				string error="There was an error trying to generate the EPS files after personalized URLs had been created.\n";
				error+=e.Message.ToString()+"\n";
				error+=e.StackTrace.ToString()+"\n";

				writeErrorLog(error);
				System.Environment.Exit(-1);
			}

		}

		/// <summary>
		/// Overwrites the log each time, so only the last message is kept.
		/// </summary>
		private static void writeErrorLog(string errorMessage)
		{

			System.IO.File.WriteAllText(ERROR_LOG_LOCATION, errorMessage);
		}
	}
}
