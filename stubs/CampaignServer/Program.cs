/*
 * Stand-in for the campaign server, which is outside PURLGenerator: a small HTTP server on the
 * loopback address. It keeps uploaded files (POST /tools/tempUpload.jsp, GET /temp/NAME) and
 * answers the campaign SOAP service at /services/LWC: getVersion, insertProspects, getLists and
 * deleteProspects, holding each campaign's lists in memory.
 * Start: mono CampaignServer.exe PORT DOMAIN
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace CampaignServer
{
	class Prospect
	{
		public string Password;
		public int Id;
		public string Address;
	}

	class ProspectList
	{
		public uint Id;
		public string Name;
		public List<Prospect> Prospects = new List<Prospect>();
	}

	class Program
	{
		const string Namespace = "http://services.lwc/";
		static readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
		static readonly Dictionary<uint, List<ProspectList>> campaigns = new Dictionary<uint, List<ProspectList>>();
		static readonly Random random = new Random();
		static readonly object state = new object();
		static uint lastListId;
		static int lastProspectId;
		static string domain;

		static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			domain = args[1];
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Prefixes.Add("http://localhost:" + port + "/");
			listener.Start();
			Console.WriteLine("Campaign server stand-in on port " + port);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				// insertProspects fetches the uploaded file from this same server, so each
				// request is served on its own thread.
				ThreadPool.QueueUserWorkItem(_ => Serve(context));
			}
		}

		static void Serve(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			int status = 200;
			string contentType = "text/plain";
			byte[] reply = null;
			try
			{
				byte[] body = ReadAll(request.InputStream);
				string path = request.Url.AbsolutePath;
				if (request.HttpMethod == "POST" && path == "/tools/tempUpload.jsp")
					reply = Encoding.UTF8.GetBytes(Upload(request.ContentType, body));
				else if (request.HttpMethod == "GET" && path.StartsWith("/temp/"))
				{
					lock (state)
						files.TryGetValue(path.Substring("/temp/".Length), out reply);
				}
				else if (request.HttpMethod == "POST" && path == "/services/LWC")
				{
					contentType = "text/xml; charset=utf-8";
					reply = Encoding.UTF8.GetBytes(Soap(XDocument.Parse(Encoding.UTF8.GetString(body)), "http://" + request.Url.Authority));
				}
				if (reply == null)
				{
					status = 404;
					reply = Encoding.UTF8.GetBytes("not found");
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				status = 500;
				reply = Encoding.UTF8.GetBytes(e.Message);
			}
			Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " " + status);
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			context.Response.ContentLength64 = reply.Length;
			context.Response.OutputStream.Write(reply, 0, reply.Length);
			context.Response.Close();
		}

		static byte[] ReadAll(Stream stream)
		{
			MemoryStream memory = new MemoryStream();
			stream.CopyTo(memory);
			return memory.ToArray();
		}

		/// <summary>
		/// Keeps each file part of a multipart/form-data body under its file name. The body is read
		/// as Latin-1 so that string positions are byte positions.
		/// </summary>
		static string Upload(string contentType, byte[] body)
		{
			string boundary = Regex.Match(contentType, "boundary=(.+)$").Groups[1].Value.Trim('"');
			string text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
			string delimiter = "--" + boundary;
			int kept = 0, offset = -delimiter.Length;
			foreach (string part in text.Split(new string[] { delimiter }, StringSplitOptions.None))
			{
				offset += delimiter.Length;
				int partStart = offset;
				offset += part.Length;
				int headerEnd = part.IndexOf("\r\n\r\n");
				if (headerEnd < 0)
					continue;
				// The headers may be folded: a line that starts with a space continues the one before.
				string headers = part.Substring(0, headerEnd);
				Match name = Regex.Match(headers, "filename=\"([^\"]*)\"");
				if (!name.Success)
					continue;
				int start = headerEnd + 4;
				int length = part.Length - start;
				// The data ends at the CRLF that comes before the next boundary.
				if (part.EndsWith("\r\n"))
					length -= 2;
				byte[] data = new byte[length];
				Array.Copy(body, partStart + start, data, 0, length);
				lock (state)
					files[Path.GetFileName(name.Groups[1].Value)] = data;
				kept++;
			}
			if (kept == 0)
				throw new InvalidDataException("no file in the upload");
			return "uploaded " + kept;
		}

		static string Soap(XDocument envelope, string server)
		{
			XElement call = envelope.Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
			Func<string, string> arg = name => call.Elements().First(e => e.Name.LocalName == name).Value;
			string result;
			switch (call.Name.LocalName)
			{
				case "getVersion":
					result = "<getVersionResult>1.0</getVersionResult>";
					break;
				case "insertProspects":
					result = "<insertProspectsResult><outputLocation>" + SecurityElement.Escape(
						InsertProspects(uint.Parse(arg("campaignId")), arg("listName"), arg("fileURL"), server)) +
						"</outputLocation></insertProspectsResult>";
					break;
				case "getLists":
					StringBuilder lists = new StringBuilder();
					lock (state)
						foreach (ProspectList list in Lists(uint.Parse(arg("campaignId"))))
							lists.Append("<CampaignList><listID>" + list.Id + "</listID><listName>" + SecurityElement.Escape(list.Name) + "</listName></CampaignList>");
					result = "<getListsResult><data>" + lists + "</data></getListsResult>";
					break;
				case "deleteProspects":
					result = "<deleteProspectsResult><errorID>" + DeleteProspects(uint.Parse(arg("campaignId")), uint.Parse(arg("listID"))) + "</errorID></deleteProspectsResult>";
					break;
				default:
					throw new InvalidOperationException("unknown operation " + call.Name.LocalName);
			}
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
				"<" + call.Name.LocalName + "Response xmlns=\"" + Namespace + "\">" + result + "</" + call.Name.LocalName + "Response></s:Body></s:Envelope>";
		}

		static List<ProspectList> Lists(uint campaignId)
		{
			List<ProspectList> lists;
			if (!campaigns.TryGetValue(campaignId, out lists))
				campaigns[campaignId] = lists = new List<ProspectList>();
			return lists;
		}

		/// <summary>
		/// Adds each recipient of the file to the named list, gives it an address and a password, and
		/// writes the result table under /temp/: the input columns, then PASSWORD, PROSPECTID and PURL.
		/// </summary>
		static string InsertProspects(uint campaignId, string listName, string fileURL, string server)
		{
			string[] rows = new WebClient().DownloadString(fileURL).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			string[] header = rows[0].Split('\t');
			int first = Array.FindIndex(header, h => h.Trim().ToUpper() == "FIRSTNAME");
			int last = Array.FindIndex(header, h => h.Trim().ToUpper() == "LASTNAME");
			if (first < 0 || last < 0)
				throw new InvalidDataException("the header names no FIRSTNAME or LASTNAME");
			StringBuilder table = new StringBuilder(rows[0] + "\tPASSWORD\tPROSPECTID\tPURL\r\n");
			string tableName;
			lock (state)
			{
				List<ProspectList> lists = Lists(campaignId);
				ProspectList list = lists.FirstOrDefault(l => l.Name == listName);
				if (list == null)
					lists.Add(list = new ProspectList { Id = ++lastListId, Name = listName });
				for (int i = 1; i < rows.Length; i++)
				{
					string[] fields = rows[i].Split('\t');
					Prospect prospect = new Prospect { Id = ++lastProspectId, Password = NewPassword() };
					prospect.Address = NewAddress(list, fields[first] + fields[last]);
					list.Prospects.Add(prospect);
					table.Append(string.Join("\t", fields) + "\t" + prospect.Password + "\t" + prospect.Id + "\t" + prospect.Address + "\r\n");
				}
				tableName = "result_" + campaignId + "_" + list.Id + "_" + lastProspectId + ".txt";
				files[tableName] = Encoding.UTF8.GetBytes(table.ToString());
				Console.WriteLine("insertProspects: " + (rows.Length - 1) + " into list [" + listName + "] id=" + list.Id + ", which holds " + list.Prospects.Count);
			}
			return server + "/temp/" + tableName;
		}

		/// <summary>
		/// The letters and digits of the names, then the domain; a number follows the name when the
		/// list already gives that address.
		/// </summary>
		static string NewAddress(ProspectList list, string names)
		{
			string name = new string(names.Where(char.IsLetterOrDigit).ToArray());
			string address = name + "." + domain;
			for (int n = 2; list.Prospects.Any(p => p.Address == address); n++)
				address = name + n + "." + domain;
			return address;
		}

		static string NewPassword()
		{
			const string characters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
			char[] password = new char[6];
			for (int i = 0; i < password.Length; i++)
				password[i] = characters[random.Next(characters.Length)];
			return new string(password);
		}

		static int DeleteProspects(uint campaignId, uint listId)
		{
			lock (state)
			{
				ProspectList list = Lists(campaignId).FirstOrDefault(l => l.Id == listId);
				if (list == null)
					return 1;
				Console.WriteLine("deleteProspects: " + list.Prospects.Count + " from list [" + list.Name + "] id=" + list.Id + ", which now holds 0");
				list.Prospects.Clear();
				return 0;
			}
		}
	}
}
