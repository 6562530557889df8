using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
	public static class FsXmlLibHelper
	{
		/// <summary>
		/// Serializes to one line with a utf-8 declaration, as the text travels as an API argument.
		/// Returns null and sets a_message when serializing fails. No object (CALBEREL_DB's plain
		/// createCommonDB word comes without a request) gives null and no message.
		/// </summary>
		public static string ObjectToXmlString(this object a_object, ref string a_message)
		{
			if (a_object == null)
			{
				return null;
			}

			try
			{
				XmlSerializer serializer = new XmlSerializer(a_object.GetType());
				XmlWriterSettings settings = new XmlWriterSettings() { Encoding = new UTF8Encoding(false), Indent = false, NewLineHandling = NewLineHandling.Entitize };
				using (MemoryStream stream = new MemoryStream())
				{
					using (XmlWriter writer = XmlWriter.Create(stream, settings))
					{
						serializer.Serialize(writer, a_object);
					}
					return Encoding.UTF8.GetString(stream.ToArray());
				}
			}
			catch (Exception ex)
			{
				a_message = ex.InnerException != null ? $"{ex.Message} {ex.InnerException.Message}" : ex.Message;
				return null;
			}
		}

		/// <summary>
		/// Reads a_xml as an object of a_type. Returns null and sets a_message when reading fails.
		/// </summary>
		public static object XmlStringToObject(this string a_xml, Type a_type, ref string a_message)
		{
			try
			{
				XmlSerializer serializer = new XmlSerializer(a_type);
				using (StringReader reader = new StringReader(a_xml))
				{
					return serializer.Deserialize(reader);
				}
			}
			catch (Exception ex)
			{
				a_message = ex.InnerException != null ? $"{ex.Message} {ex.InnerException.Message}" : ex.Message;
				return null;
			}
		}

		/// <summary>
		/// Writes the utf-8 bytes of a_string as hex digits; null or "" give "".
		/// </summary>
		public static bool TryStringToHexString(string a_string, ref string a_hexString, ref string a_error)
		{
			try
			{
				a_hexString = Convert.ToHexString(Encoding.UTF8.GetBytes(a_string ?? ""));
				return true;
			}
			catch (Exception ex)
			{
				a_error = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Reads hex digits as utf-8 text; null or "" give "". Returns false and sets a_error when
		/// a_hexString is no hex string.
		/// </summary>
		public static bool TryHexStringToString(string a_hexString, ref string a_string, ref string a_error)
		{
			try
			{
				a_string = Encoding.UTF8.GetString(Convert.FromHexString(a_hexString ?? ""));
				return true;
			}
			catch (Exception ex)
			{
				a_error = ex.Message;
				return false;
			}
		}
	}
}
