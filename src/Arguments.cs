/*
 * Command-line parser for Main: reads "-name value", "--name value", "/name value",
 * "-name=value" and "/name:value" into a table of named values.
 */
using System;
using System.Collections.Generic;

namespace CommandLine.Utility
{
	public class Arguments
	{
		private Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Arguments(string[] args)
		{
			string pending = null;
			foreach (string arg in args)
			{
				// While a name waits for its value, only a "-" token starts a new name, so that an
				// absolute path such as "/tmp/data.txt" is read as a value.
				bool isName = arg.Length > 1 && (arg[0] == '-' || (arg[0] == '/' && pending == null));
				if (!isName)
				{
					if (pending != null)
						parameters[pending] = arg;
					pending = null;
					continue;
				}
				if (pending != null)
					parameters[pending] = "true";
				string name = arg.TrimStart('-', '/');
				int separator = name.IndexOfAny(new char[] { '=', ':' });
				if (separator > 0)
				{
					parameters[name.Substring(0, separator)] = name.Substring(separator + 1);
					pending = null;
				}
				else
					pending = name;
			}
			if (pending != null)
				parameters[pending] = "true";
		}

		/// <summary>
		/// The value of the named argument, or null when it was not given.
		/// </summary>
		public string this[string name]
		{
			get
			{
				string value;
				return parameters.TryGetValue(name, out value) ? value : null;
			}
		}
	}
}
