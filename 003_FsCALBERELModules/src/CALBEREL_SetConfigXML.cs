using System;
using System.IO;
using System.Xml.Linq;
using FreeSWITCH;
using FreeSWITCH.Native;
using FsCALBEREL_Modules.Helper;

namespace FsCALBEREL_Modules
{
	/// <summary>
	/// API command "CALBEREL_SetConfigXml set][directoryUser][&lt;user xml&gt;": writes the user's
	/// directory file &lt;conf&gt;/directory/default/&lt;user id&gt;.xml. GetConfPath gives the config
	/// paths below the FreeSWITCH base dir (CALBEREL_Helper.GetFsBaseDir() + GetConfPath(type)).
	/// </summary>
	public class CALBEREL_SetConfigXML : IApiPlugin
	{
		public enum ConfigType
		{
			DIRECTORY_USER,
			CALLCENTER_SETQUEUE,
			CALLCENTER_SETDIALPLAN,
			CALLCENTER_CLEANQUEUEDATA
		}

		private const string Separator = "][";

		/// <summary>
		/// The path of the config type, to be appended to CALBEREL_Helper.GetFsBaseDir(). That is
		/// empty on Linux, so there the path starts with FreeSWITCH's conf_dir / sounds_dir.
		/// </summary>
		public static string GetConfPath(ConfigType a_type)
		{
			char sep = Path.DirectorySeparatorChar;
			string confDir = CALBEREL_Helper.IsLinux() ? freeswitch.getGlobalVariable("conf_dir") : sep + CALBEREL_Helper.Config;
			string soundsDir = CALBEREL_Helper.IsLinux() ? freeswitch.getGlobalVariable("sounds_dir") : sep + "sounds";

			switch (a_type)
			{
				case ConfigType.DIRECTORY_USER:
					return confDir + sep + "directory" + sep + "default";
				case ConfigType.CALLCENTER_SETQUEUE:
					return confDir + sep + "autoload_configs" + sep + "callcenter";
				case ConfigType.CALLCENTER_SETDIALPLAN:
					return confDir + sep + "dialplan" + sep + "callcenter";
				case ConfigType.CALLCENTER_CLEANQUEUEDATA:
					return soundsDir + sep + "callcenter";
				default:
					throw new ArgumentOutOfRangeException(nameof(a_type));
			}
		}

		public void Execute(ApiContext a_context)
		{
			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Arguments:{0}!", a_context.Arguments);

			try
			{
				string[] parts = (a_context.Arguments ?? "").Split(new[] { Separator }, 3, StringSplitOptions.None);
				if (parts.Length != 3 || parts[0].Trim() != "set" || parts[1] != "directoryUser")
				{
					throw new ApplicationException("Usage: CALBEREL_SetConfigXml set][directoryUser][<user xml>");
				}

				XElement user = XDocument.Parse(parts[2]).Root;
				string id = user.Attribute("id")?.Value;
				if (user.Name.LocalName != "user" || string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				{
					throw new ApplicationException("The xml is no user with a valid id!");
				}

				string dir = CALBEREL_Helper.GetFsBaseDir() + GetConfPath(ConfigType.DIRECTORY_USER);
				Directory.CreateDirectory(dir);
				// FreeSWITCH includes the directory files as <include> fragments.
				File.WriteAllText(Path.Combine(dir, id + ".xml"), new XElement("include", user).ToString());
				a_context.Stream.Write("+OK");
			}
			catch (Exception ex)
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
				a_context.Stream.Write(string.Format("-ERR {0}", ex.Message));
			}
		}

		public void ExecuteBackground(ApiBackgroundContext a_context)
		{
			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Not implemented");
		}
	}
}
