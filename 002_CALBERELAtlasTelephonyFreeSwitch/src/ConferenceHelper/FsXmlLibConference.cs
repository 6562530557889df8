/*
 * Maps Role and Language values to and from their string forms. It also hex-encodes or decodes a
 * Conference's free-text fields in place, and builds dbApiCmd objects that delete a conference,
 * delete some of its members, or clean up conferences. The member-delete builders start from
 * GetDeleteConferenceObj and then attach members to the single Conference in its Items.
 * EncodeConference and DecodeConference mirror each other. Both rewrite subject, groupName and
 * each member's displayName, blank any field that fails, and collect one error line per failure.
 * Callers read the outcome from a_errorMessage rather than from an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper
{
	public static class FsXmlLibConference
	{
		/// <summary>
		/// Matching is exact and case-sensitive, so "Owner" or null gives Role.unknown.
		/// </summary>
		public static Role StringToRole(this string a_role)
		{
			switch (a_role)
			{
				case "owner": return Role.owner;
				case "moderator": return Role.moderator;
				case "member": return Role.member;
			}
			return Role.unknown;
		}
		/// <summary>
		/// Role.unknown and any undefined numeric value both give "unknown".
		/// </summary>
		public static string RoleToString(Role a_role)
		{
			switch (a_role)
			{
				case Role.owner: return "owner";
				case Role.moderator: return "moderator";
				case Role.member: return "member";
			}
			return "unknown";
		}
		/// <summary>
		/// Language.UNKNOWN and undefined values give "unknown", which StringToLanguage maps back
		/// to Language.UNKNOWN, not EN.
		/// </summary>
		public static string LanguageToString(this Language a_lang)
		{
			switch (a_lang)
			{
				case Language.EN: return "en";
				case Language.DE: return "de";
				case Language.FR: return "fr";
				case Language.IT: return "it";
				default: return "unknown";
			}
		}
		public static Language StringToLanguage(this string a_lang)
		{
			// Null or empty input defaults to English, while text that is present but not
			// recognised gives UNKNOWN.
			if (string.IsNullOrEmpty(a_lang))
			{
				return Language.EN;
			}
			// Lower-casing makes the match case-insensitive and accepts either the code or the
			// English name; for example, "German" gives DE.
			switch (a_lang.ToLower())
			{
				case "de":
				case "german": return Language.DE;
				case "en":
				case "english": return Language.EN;
				case "fr":
				case "french": return Language.FR;
				case "italian":
				case "it": return Language.IT;
				default: return Language.UNKNOWN;
			}
		}

		/// <summary>
		/// Replaces each text field with the hex string from FsXmlLibHelper.TryStringToHexString. A
		/// field that fails is set to "" and its error is added as one line, so a_errorMessage is
		/// null only when every field converted.
		/// </summary>
		internal static void EncodeConference(Conference a_conference, out string a_errorMessage)
		{
			a_errorMessage = null;
			try
			{
				StringBuilder errorString = null;
				string hexString = null, error = null;
				// A null a_conference throws here. The catch below turns that into a_errorMessage.
				if (FsXmlLibHelper.TryStringToHexString(a_conference.subject, ref hexString, ref error))
				{
					a_conference.subject = hexString;
				}
				else
				{
					a_conference.subject = "";
					errorString = new StringBuilder();
					errorString.AppendFormat("Subject error: {0}\n", error);
				}

				if (FsXmlLibHelper.TryStringToHexString(a_conference.groupName, ref hexString, ref error))
				{
					a_conference.groupName = hexString;
				}
				else
				{
					a_conference.groupName = "";
					if (errorString == null) errorString = new StringBuilder();
					errorString.AppendFormat("GroupName error: {0}\n", error);
				}

				// A null members array is skipped, but a null element inside it throws in the
				// loop. The catch then leaves the fields converted so far in their new form.
				if (a_conference.members != null)
				{
					foreach (var member in a_conference.members)
					{
						if (FsXmlLibHelper.TryStringToHexString(member.displayName, ref hexString, ref error))
						{
							member.displayName = hexString;
						}
						else
						{
							member.displayName = "";
							if (errorString == null) errorString = new StringBuilder();
							errorString.AppendFormat("DisplayName error: {0}\n", error);
						}
					}
				}

				// errorString is created only on the first failure, so null here means every field
				// converted.
				if (errorString != null)
				{
					a_errorMessage = errorString.ToString();
				}
			}
			catch (Exception ex)
			{
				// An exception stops the work partway. Fields already rewritten keep their new
				// values, and only the exception message is reported.
				a_errorMessage = ex.Message;
			}
		}

		/// <summary>
		/// Runs the same steps and error rules as EncodeConference, but decodes each field from hex
		/// with FsXmlLibHelper.TryHexStringToString.
		/// </summary>
		internal static void DecodeConference(Conference a_conference, out string a_errorMessage)
		{
			a_errorMessage = null;
			try
			{
				StringBuilder errorString = null;
				string str = null, error = null;
				if (FsXmlLibHelper.TryHexStringToString(a_conference.subject, ref str, ref error))
				{
					a_conference.subject = str;
				}
				else
				{
					a_conference.subject = "";
					errorString = new StringBuilder();
					errorString.AppendFormat("Subject error: {0}\n", error);
				}

				if (FsXmlLibHelper.TryHexStringToString(a_conference.groupName, ref str, ref error))
				{
					a_conference.groupName = str;
				}
				else
				{
					a_conference.groupName = "";
					if (errorString == null) errorString = new StringBuilder();
					errorString.AppendFormat("GroupName error: {0}\n", error);
				}

				if (a_conference.members != null)
				{
					foreach (var member in a_conference.members)
					{
						if (FsXmlLibHelper.TryHexStringToString(member.displayName, ref str, ref error))
						{
							member.displayName = str;
						}
						else
						{
							member.displayName = "";
							if (errorString == null) errorString = new StringBuilder();
							errorString.AppendFormat("DisplayName error: {0}\n", error);
						}
					}
				}

				if (errorString != null)
				{
					a_errorMessage = errorString.ToString();
				}
			}
			catch (Exception ex)
			{
				a_errorMessage = ex.Message;
			}
		}


		/// <summary>
		/// Creates an dbApiCmd for the  Conference with a_name.
		/// </summary>
		/// <param name="a_name">Name of conference to delete.</param>
		public static dbApiCmd GetDeleteConferenceObj(string a_name)
        {
			// A null or empty name gives null. The conference carries only its name.
			if (string.IsNullOrEmpty(a_name))
			{
				return null;
			}
			Conference conference = new Conference();
			conference.name = a_name;

			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.delete;
			cmdObj.Items = new Conference[] { conference };

			return cmdObj;
		}

		/// <summary>
		/// Creates an dbApiCmd for Conferences cleanup. 
		/// </summary>
		/// <param name="a_butNot">List of conference that should NOT be deleted.</param>
		public static dbApiCmd GetCleanupConferencesObj(List<Conference> a_butNot = null)
        {
			// This blank Conference is the placeholder item used only when no exclusions are
			// given.
			Conference conference = new Conference();

			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.cleanup;
			// A non-empty a_butNot becomes Items as a new array that holds the same Conference
			// objects.
			if (a_butNot != null && a_butNot.Count != 0)
            {
				cmdObj.Items = a_butNot.ToArray();
            }
            else
            {
				cmdObj.Items = new Conference[] { conference };
			}

			return cmdObj;
		}

		/// <summary>
		/// Creates an dbApiCmd for the ConferenceMember from Conference with a_name. 
		/// </summary>
		/// <param name="a_name">Name of conference.</param>
		/// <param name="a_memberName">Name of conference member to delete.</param>
		public static dbApiCmd GetDeleteConferenceMemberObj(string a_name, string a_memberName)
		{
			dbApiCmd cmdObj;
			// Reuses the delete-conference command so the name check is shared. An empty
			// conference name gives null.
			if ((cmdObj = GetDeleteConferenceObj(a_name)) == null)
            {
				return null;
			}
			// The member name is checked only after the command is built; when it is empty, that
			// command is discarded and null is returned.
			if (string.IsNullOrEmpty(a_memberName))
			{
				return null;
			}
			// The cast of Items[0] to Conference holds because GetDeleteConferenceObj always
			// stores a Conference array.
			ConferenceMember member = new ConferenceMember();
			member.name = a_memberName;
			((Conference)cmdObj.Items[0]).members = new ConferenceMember[] { member };

			return cmdObj;
		}

		/// <summary>
		/// Creates an dbApiCmd for the ConferenceMember from Conference with a_name. 
		/// </summary>
		/// <param name="a_name">Name of conference.</param>
		/// <param name="a_memberNames">list of name of conference members to delete.</param>
		public static dbApiCmd GetDeleteConferenceMemberObjList(string a_name, string[] a_memberNames)
		{
			dbApiCmd cmdObj;
			if ((cmdObj = GetDeleteConferenceObj(a_name)) == null)
			{
				return null;
			}

			// An empty array gives null even though the conference name was valid.
			if (a_memberNames.Length == 0)
			{
				return null;
			}

			List<ConferenceMember> members = new List<ConferenceMember>();

			foreach (string memberName in a_memberNames)
            {
				// Blank names are skipped, so {"a","","b"} yields two members.
				if(!string.IsNullOrEmpty(memberName))
                {
					ConferenceMember member = new ConferenceMember();
					member.name = memberName;
					members.Add(member);
				}
			}

            // If every name was blank, the method returns null rather than a command with no
            // members.
            if(members.Count == 0)
            {
				return null;
            }
			((Conference)cmdObj.Items[0]).members = members.ToArray();

			return cmdObj;
		}
	}
}
