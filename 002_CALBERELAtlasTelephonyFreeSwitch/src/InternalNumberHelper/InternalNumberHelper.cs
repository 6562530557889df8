/*
 * Builds dbApiCmd objects that get, delete or set InternalNumberMap entries, each holding one
 * InternalNumberMap in Items. It also converts entry arrays to and from a dictionary from number
 * to gateway name. These builders do not check their arguments, so null values end up in the
 * entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.InternalNumberHelper
{
    public static class InternalNumberHelper
    {
		/// <summary>
		/// The lookup is keyed by number only; gwName is left unset.
		/// </summary>
		public static dbApiCmd GetCommandObjectGetInternalNumberGateway(string a_number)
		{
			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.get;
			var numberMap = new InternalNumberMap();
			numberMap.Entry = new InternalNumberMapEntry[] { new InternalNumberMapEntry() { number = a_number } };
			cmdObj.Items = new object[] { numberMap };

			return cmdObj;
		}

		/// <summary>
		/// Deletion is keyed by gateway name only; the entry's number is left unset.
		/// </summary>
		public static dbApiCmd GetCommandObjectDeleteInternalNumberMap(string a_gateway)
        {
			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.delete;
			var numberMap = new InternalNumberMap();
			numberMap.Entry = new InternalNumberMapEntry[] { new InternalNumberMapEntry() { gwName = a_gateway } };
			cmdObj.Items = new object[] { numberMap };

			return cmdObj;
		}

		/// <summary>
		/// Creates one entry per number, all with the same gateway. For example, two numbers with
		/// gateway "g1" give two entries, both with gwName "g1".
		/// </summary>
		public static dbApiCmd GetCommandObjectSetInternalNumberMap(IEnumerable<string> a_numbersE164, string a_gateway)
		{
			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.set;
			var numberArray = a_numbersE164.Select(x => new InternalNumberMapEntry { number = x, gwName = a_gateway }).ToArray();
			var item = new InternalNumberMap { Entry = numberArray };
			cmdObj.Items = new object[] { item };

			return cmdObj;
		}

		public static Dictionary<string, string> InternalNumberArrayToDictionary(InternalNumberMapEntry[] entries)
        {
			try
			{
				// A duplicate number, a null number, or a null array makes ToDictionary throw, and
				// the catch turns that into null. For example, two entries with the same number
				// give null.
				return entries.ToDictionary(x => x.number, x => x.gwName);
            }
            catch
            {
				return null;
            }
		}

		public static InternalNumberMapEntry[] DictionaryToInternalNumberArray(Dictionary<string, string> entries)
		{
			// The entries come out in the dictionary's enumeration order.
			return entries.Select(x => new InternalNumberMapEntry { number = x.Key, gwName = x.Value }).ToArray();
		}
	}
}
