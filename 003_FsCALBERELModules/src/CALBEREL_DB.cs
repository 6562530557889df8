/*
 * Runs database commands for the telephony API: the argument is an XML-serialized dbApiCmd, the
 * literal createCommonDB, a help request, or a space-separated custom query. Execute resets the
 * per-call state, Verify parses the XML and picks an ActionPart from the type of the first item,
 * and one Do...Action method per part runs SQL and writes results back into the parsed items.
 * These methods share ArgXml, Context, ExecuteResultEvent, Error and ErrorString, and they report
 * failure through Error rather than through their return values. Execute's finally block fires the
 * result event, which carries the reserialized request, and writes +OK or -ERR to the API stream.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper;
using FreeSWITCH;
using FsCALBEREL_Modules.DB;
using FsCALBEREL_Modules.Helper;
using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;
using static System.Convert;
using Action = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Action;

namespace FsCALBEREL_Modules
{
	/// <summary>
	/// Registered as an API plugin. Execute does all the work synchronously, while
	/// ExecuteBackground only writes a debug line. The properties below carry the state of the call
	/// in progress from Execute to Verify and the Do methods.
	/// </summary>
	public class CALBEREL_DB : IApiPlugin
	{
		/// <summary>
		/// Option word of a custom command, set by DoCustomAction from -s/--show or -r/--reload.
		/// EMPTY means no option word was found, and DoCustomAction then answers with an error text
		/// instead of running a query.
		/// </summary>
		private enum enumCustomOption
		{
			EMPTY = 0,
			SHOW,
			RELOAD_CONNECTION,
			CREATE_COMMON
		}

		/// <summary>
		/// Target word of a custom command: confRoom, confMember or sipGw. EMPTY is accepted only
		/// together with the reload option, which needs no table.
		/// </summary>
		private enum enumCustomTarget
		{
			EMPTY = 0,
			CONF_ROOM,
			CONF_MEMBER,
			SIP_GW
		}

		/// <summary>
		/// Event returned by SetFmcUserEntry when a gateway user is set. Execute fires it after the
		/// result event. It is set to null at the start of each Execute, so a call that sets no
		/// user fires none.
		/// </summary>
		private CALBEREL_Event m_deviceChangedEvent = null;

		/// <summary>
		/// Request parsed from the XML argument by Verify. The Do methods read the action and items
		/// from it and write per-item results into it, and Execute serializes it as the body of the
		/// result event.
		/// </summary>
		private dbApiCmd ArgXml { get; set; }

		/// <summary>
		/// Table group chosen by Verify, either from the createCommon action or from the runtime
		/// type of the first item. Execute switches on it to pick the Do method.
		/// </summary>
		private DB.CALBEREL_DbDefaults.ActionPart ActionPart { get; set; }
		/// <summary>
		/// API call of the current Execute. Its Arguments are parsed, and its Stream receives every
		/// reply text, including the XML written by the get paths.
		/// </summary>
		private ApiContext Context { get; set; }
		/// <summary>
		/// Event created in Execute with a type that depends on the chosen ActionPart. The
		/// conference methods add Action headers to it, and Execute adds the serialized request as
		/// body plus the error headers, then fires and frees it.
		/// </summary>
		private CALBEREL_Event ExecuteResultEvent { get; set; }

		/// <summary>
		/// When true, the finally block in Execute adds the Error and ErrorMessage headers and
		/// answers -ERR with ErrorString instead of +OK. Execute's catch block and the Do methods
		/// set it.
		/// </summary>
		private bool Error { get; set; }
		private string ErrorString { get; set; }
		/// <summary>
		/// Checked in Execute's finally block before any event is fired. Execute sets it to true at
		/// the start of each call.
		/// </summary>
		private bool FireEvent { get; set; }

		/// <summary>
		/// Entry point of the API command. Help and custom requests are answered directly; every
		/// other request goes through Verify and then to one Do method, using a freshly opened
		/// database access. Every path, the early returns included, ends in the finally block, so
		/// the stream gets a final +OK or -ERR line.
		/// </summary>
		public void Execute(ApiContext a_context)
		{
			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Arguments:{0}!", a_context.Arguments);
			// Reset here so that an Error or a device event left by an earlier call on this
			// instance cannot leak into this reply.
			FireEvent = true;
			Error = false;
			ErrorString = "";
			Context = a_context;
			m_deviceChangedEvent = null;

			try
			{
				// The check ignores case and matches by prefix after trimming, so help, --help and
				// -h, and any longer word that starts with them, print the usage text. The return
				// still runs the finally block, which appends +OK after the text because Error is
				// false.
				if (Context.Arguments.Trim().ToLower().StartsWith("help")
					|| Context.Arguments.Trim().ToLower().StartsWith("--help")
					|| Context.Arguments.Trim().ToLower().StartsWith("-h"))
				{
					Context.Stream.Write(GetHelpText());
					return;
				}

				// Custom requests bypass Verify and the XML parsing. DoCustomAction opens its own
				// database access and writes its own text, and the finally block then appends +OK,
				// as it does for help.
				if (Context.Arguments.Trim().ToLower().StartsWith("custom"))
				{
					DoCustomAction();
					return;
				}

				// Verify returns false for arguments it cannot parse or does not support, but it
				// throws for a non-createCommon request without items. That exception reaches the
				// catch below, so the reply carries the thrown message instead of the generic one.
				if (Verify())
				{
					// The access object is disposed at the end of the block, also when a Do method
					// throws. If the database is not open, no Do method runs and the reply is +OK.
					using (CALBEREL_SQLite_Executor.DbAccess dbAccess = CALBEREL_SQLite_Executor.CALBERELDb.AccessDatabase())
					{
						if (dbAccess.IsOpen)
						{
							switch (ActionPart)
							{
								case DB.CALBEREL_DbDefaults.ActionPart.CreateCommon:
								{
									// Both table helpers log their own failures, and their results
									// are ignored here, so a failed drop or create still ends in
									// +OK.
									ExecuteResultEvent = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.LOG, ToString());
									// Delete the old ...
									DoDeleteCommon(dbAccess);
									//... and then create the new tables.
									DoCreateCommon(dbAccess);
									break;
								}

								case DB.CALBEREL_DbDefaults.ActionPart.FmcNumber:
								{
									ExecuteResultEvent = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.FMCNUMBER, ToString());
									DoFmcNumberAction(dbAccess);
									break;
								}

								case DB.CALBEREL_DbDefaults.ActionPart.FmcForwarding:
								{
									ExecuteResultEvent = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.FORWARDING, ToString());
									DoFmcForwardingAction(dbAccess);
									break;
								}
								
								case DB.CALBEREL_DbDefaults.ActionPart.Conference:
								{
									ExecuteResultEvent = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.CONFERENCE, ToString());
									// The in-memory handler gets the request first; the SQLite
									// tables are touched only when it returns false.
									if(!CALBEREL_MemoryDb.HandleConferenceAction(ArgXml))
									{
										DoConferenceAction(dbAccess);
									}
									
									break;
								}

								case DB.CALBEREL_DbDefaults.ActionPart.CnoData:
								{
									ExecuteResultEvent = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.CNO, ToString());
									DoCnoAction(dbAccess);
									break;
								}
								
								case DB.CALBEREL_DbDefaults.ActionPart.InternalNumberMap:
								{
									ExecuteResultEvent = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.INTERNALNUMBERMAP, ToString());
									DoInternalNumberMapAction(dbAccess);
									break;
								}

								// The exception lands in the catch block below and is answered
								// with -ERR and this text.
								default: throw new ApplicationException("Table type is unknown!");
							}

							string message = null;
							// The body is the request after the Do method has written result,
							// message and timeStamp values into its items, so the event reports
							// the outcome of each item. A serialization problem only produces a
							// log line.
							ExecuteResultEvent.AddBody(ArgXml.ObjectToXmlString(ref message));
							if (!string.IsNullOrEmpty(message))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
							}
						}
					}
				}
				else
				{
					ErrorString = "Could not verify the arguments!";
					Error = true;
				}
			}
			catch (Exception ex)
			{
				// Any exception from Verify, the Do methods or event creation becomes an -ERR
				// reply with the exception message, and the full exception goes to the log.
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, ex.ToString());
				Error = true;
				ErrorString = ex.Message;
			}
			finally
			{
				// The result event is fired before the device event, and both are fired before the
				// stream reply. Error headers are added only here, so a Do method reports failure
				// by setting Error and ErrorString rather than by adding headers itself.
				if (FireEvent)
				{
					if (ExecuteResultEvent != null)
					{
						if (Error)
						{
							ExecuteResultEvent.AddHeader("Error", "true");
							ExecuteResultEvent.AddHeader("ErrorMessage", ErrorString);
						}

						ExecuteResultEvent.FireAndFree();
					}

					if (m_deviceChangedEvent != null)
					{
						m_deviceChangedEvent.FireAndFree();
					}
				}
				
				// Exactly one status line is written from here. The get requests for conferences
				// and number maps have already written their XML before it.
				if (Error)
				{
					Context.Stream.Write(string.Format("-ERR {0}", ErrorString));
				}
				else
				{
					Context.Stream.Write("+OK");
				}
			}
		}

		/// <summary>
		/// Verify the user arguments
		/// </summary>
		/// <returns>true if all arguments can be verified, else false</returns>
		private bool Verify()
		{
			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Start Verify");

			// Checked before the createCommonDB shortcut, so an empty argument string never
			// reaches the XML parser.
			if (string.IsNullOrEmpty(Context.Arguments))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "The argument list is empty!");

				return false;
			}

			// Exact, case-sensitive match of the whole argument string. No XML is parsed in this
			// case, so ArgXml is not assigned here.
			if (Context.Arguments == "createCommonDB")
			{
				// Sonderfall für die Verwendung nur im Telefonserver
				ActionPart = DB.CALBEREL_DbDefaults.ActionPart.CreateCommon;

				return true;
			}

			try
			{
				string message = null;
				// The parser reports problems through message, and a message alone is only logged.
				// The request is rejected only when no dbApiCmd comes back, which includes a
				// parsed object of another type, because the as-cast then yields null.
				ArgXml = Context.Arguments.XmlStringToObject(typeof(dbApiCmd), ref message) as dbApiCmd;

				if (message != null)
				{
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
				}

				if (ArgXml == null)
				{
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "Could not serialized the xml string argument!");

					return false;
				}
			}
			catch (Exception ex)
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);

				return false;
			}

			// createCommon needs no items and unknown is rejected. Every other action needs at
			// least one item, and the runtime type of the first item alone decides the table
			// group. The Do methods that loop over the items cast each one in a typed foreach, so
			// a mixed array throws an InvalidCastException there, which Execute answers with -ERR.
			switch (ArgXml.action)
			{
				case Action.createCommon:
				{
					ActionPart = DB.CALBEREL_DbDefaults.ActionPart.CreateCommon;
					break;
				}

				case Action.unknown:
				{
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "The ActionType is unknown!");

					return false;
				}

				default:
				{
					if (ArgXml.Items == null || ArgXml.Items.Length == 0)
					{
						// As an exception, this reaches Execute's catch block, so the -ERR reply
						// carries this text rather than the generic verification message.
						throw new ApplicationException("The Items-Array is emtpy!");
					}

					// The types are tested in this order. A first item that matches none of them
					// gets the request rejected.
					if (ArgXml.Items[0] is Conference)
					{
						ActionPart = DB.CALBEREL_DbDefaults.ActionPart.Conference;
					}
					else if (ArgXml.Items[0] is FmcGw)
					{
						ActionPart = DB.CALBEREL_DbDefaults.ActionPart.FmcNumber;
					}
					else if (ArgXml.Items[0] is FmcForwarding)
					{
						ActionPart = DB.CALBEREL_DbDefaults.ActionPart.FmcForwarding;
					}
					else if (ArgXml.Items[0] is DialParameter)
					{
						ActionPart = DB.CALBEREL_DbDefaults.ActionPart.CnoData;
					}
					else if (ArgXml.Items[0] is InternalNumberMap)
					{
						ActionPart = DB.CALBEREL_DbDefaults.ActionPart.InternalNumberMap;
					}
					else
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "The ActionPart is unknown/not supported!");
						return false;
					}

					break;
				}
			}

			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Verify Success.");

			return true;
		}

		/// <summary>
		/// Builds the usage text returned for help requests. The command prefix comes from
		/// CALBEREL_Helper.GetXccCALBERELModule.
		/// </summary>
		private string GetHelpText()
		{
			StringBuilder stringBuilder = new StringBuilder();

			stringBuilder.Append("Synopsis:\n=========\n\n");
			stringBuilder.Append($"{CALBEREL_Helper.GetXccCALBERELModule()} CALBEREL_DB <?xml version=\"1.0\" encoding=\"utf-8\"?><dbApiCmd ...>some xml tags</dbApiCmd>\n\t");
			stringBuilder.Append($"The posibilities of the xml is simple, it will serialized from \"dbApiCmd\" object.\n\n");
			stringBuilder.Append($"Costum DB requests (SELECTs only)\n\t");
			stringBuilder.Append($"{CALBEREL_Helper.GetXccCALBERELModule()} CALBEREL_DB custom \"options\" [\"target\"] [\"targetFiler\"]\n\n");
			stringBuilder.Append($"\toptions:\n");
			stringBuilder.Append($"\t\t--reload, -r Reload the CALBEREL DB connection\n");
			stringBuilder.Append($"\t\t--show, -s\tDo a select * on a \"target\"\n");
			stringBuilder.Append($"\n\ttarget:\n");
			// DoCustomAction compares the filter value with confRoom.memberPin for both the room
			// and the member target. The sipGw target takes no filter.
			stringBuilder.Append($"\t\tconfRoom [\"targetFilter=meetingId/memberPin\"]\n");
			stringBuilder.Append($"\t\tconfMember [\"targetFilter=meetingId/memberPin\"]\n");
			stringBuilder.Append($"\t\tsipGw\n\n");

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Create the common tables of the CALBEREL database.
		/// </summary>
		/// <param name="a_dbAccess">a_dbAccess an instance of the databse access</param>
		/// <returns>true if succeeded, else false. Even if no table was changed</returns>
		private bool DoCreateCommon(DbAccess a_dbAccess)
		{
			// Every table is attempted, even after an earlier one fails, and failures are only
			// logged. The return value reflects only the last table: if ConfRoom fails and
			// InternalNumberMap succeeds, the method returns true.
			string errorString = null;

			// Create the tables we need
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.ConfRoom, out errorString, false))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.ConfMember, out errorString, false))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.ConfMemberFromHeader, out errorString, false))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.FmcGw, out errorString, false))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.FmcUser, out errorString, false))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.FmcUserForward, out errorString, false))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.CnoData, out errorString, false))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			// Only this result is kept. The eight calls run in the order ConfRoom, ConfMember,
			// ConfMemberFromHeader, FmcGw, FmcUser, FmcUserForward, CnoData, InternalNumberMap.
			bool success = CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.InternalNumberMap, out errorString, false);
			if (!success)
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}

			return success;
		}

		/// <summary>
		/// Delete the common tables of the CALBEREL database.
		/// </summary>
		/// <param name="a_dbAccess">a_dbAccess an instance of the databse access</param>
		/// <returns>true if succeeded, else false. Even if no table was changed</returns>
		private bool DoDeleteCommon(DbAccess a_dbAccess)
		{
			// Mirrors DoCreateCommon, in the same table order, with the last VerifyTable argument
			// set to true. Execute calls this first, so the create pass follows the drop pass. As
			// in DoCreateCommon, a failure is logged, the next table is still tried, and only the
			// InternalNumberMap result is returned.
			string errorString = null;

			// Drop the tables we need
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.ConfRoom, out errorString, true))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.ConfMember, out errorString, true))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.ConfMemberFromHeader, out errorString, true))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.FmcGw, out errorString, true))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.FmcUser, out errorString, true))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.FmcUserForward, out errorString, true))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			if (!CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.CnoData, out errorString, true))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}
			bool success = CALBEREL_DbHelper.VerifyTable(a_dbAccess: a_dbAccess, CALBEREL_DbDefaults.Table.InternalNumberMap, out errorString, true);
			if (!success)
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, errorString);
			}

			return success;
		}

		/// <summary>
		/// The FmcNumberPart
		/// </summary>
		/// <param name="a_dbAccess">a_dbAccess an instance of the databse access</param>
		/// <returns></returns>
		private bool DoFmcNumberAction(DbAccess a_dbAccess)
		{
			// Each gateway item is handled in two stages: first the gateway row for the action,
			// then, if the item carries an FmcUser, the user row and its forwardings. A helper
			// failure jumps to BAD_END, which leaves the remaining items unprocessed. Changes made
			// for earlier items are not undone, as no transaction is opened here.
			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Start DoFmcNumberAction");

			// Holds the text of the last helper call. BAD_END copies it into ErrorString, so the
			// -ERR reply shows the helper's own explanation.
			string message = "";
			DataRow gwRow = null;
			FmcGwFmcUser fmcUser = null;

			foreach (FmcGw item in ArgXml.Items)
			{
				// The lookup runs for every action. gwRow may come back null, and the get case
				// below treats that as no stored gateway.
				if (!CALBEREL_DbHelper.GetFmcGwEntry(a_dbAccess, item, out gwRow, out message))
				{
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
					goto BAD_END;
				}

				switch (ArgXml.action)
				{
					case Action.set:
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Set AnyDevice");
						if (!CALBEREL_DbHelper.SetFmcGwEntry(a_dbAccess, item, gwRow, out message))
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
							goto BAD_END;
						}
						else
						{
							// The first value printed is {6}, the changed flag, followed by the
							// gateway fields in argument order.
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
							"GateWay Data Changed:[{6}] Name:[{0}]\n\tGlobalExtension:[{1}]\n\tInPrefix:[{2}]\n\tOutPrefix:[{3}]\n\tUseRedirectingId:[{4}]\n\tDiversionPattern:[{5}]",
							item.name, item.globalExtension, item.inPrefix, item.outPrefix, item.useRedirectingId, item.diversionPattern, item.changed ? "YES" : "NO");
						}

						break;

					case Action.delete:
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Delete AnyDevice");
						// The gateway row is removed only when the request carries no user. When a
						// user is attached, the gateway stays and only the user is deleted in the
						// second stage.
						if (item.FmcUser == null)
						{
							if (!CALBEREL_DbHelper.DeleteFmcGwEntry(a_dbAccess, item, out message))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
								goto BAD_END;
							}
							else
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "GateWay Name:[{0}]", item.name);
							}
						}
						break;

					case Action.get:
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Get AnyDevice");
						if (gwRow == null)
						{
							item.result = Result.notSet;
							// The next gateway follows; this one has no user lookup.
							continue;
						}
						else
						{
							// The stored row and the request item both go to UpdateFmcGwObject.
							// The item is what later appears in the event body.
							if (!CALBEREL_DbHelper.UpdateFmcGwObject(item, gwRow, out message))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
								goto BAD_END;
							}
							else
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "GateWay Name:[{0}]", item.name);
							}
						}
						break;

					default:
						// Other actions only log a warning here and still reach the user stage
						// below.
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "Action [{0}] is not supported here!");
						break;
				}

				// FmcUser
				if (item.FmcUser != null)
				{
					// The user stage switches on the same action as the gateway stage.
					switch (ArgXml.action)
					{
						case Action.set:
							// For set, the user is looked up by line number with the extra flag
							// set to true, unlike the get case below. The entry found is handed to
							// SetFmcUserEntry.
							if (!CALBEREL_DbHelper.GetFmcUserEntry(a_dbAccess, item, out fmcUser, out message, CALBEREL_DbHelper.GetFMCUserEntryFrom.LineNumber, true))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
								goto BAD_END;
							}

							// SetFmcUserEntry also returns the device-changed event into the field
							// that Execute fires after the result event.
							if (!CALBEREL_DbHelper.SetFmcUserEntry(a_dbAccess, item, fmcUser, out message, out m_deviceChangedEvent))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
								goto BAD_END;
							}

							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
								$"User Data Changed:[{(item.FmcUser.changed ? "YES" : "NO")}] LineNumber:[{item.FmcUser.lineNumber}]"
								+ $"\n\tExtension:[{item.FmcUser.extension}]"
								+ $"\n\tRedirectingId:[{item.FmcUser.redirectingId}]"
								+ $"\n\tAnyDeviceNumber:[{item.FmcUser.fmcNumber}]"
								+ $"\n\tFollowMe:[{item.FmcUser.isFollowMeEnabled}]"
								+ $"\n\tSoftphone:[{item.FmcUser.isSoftphoneEnabled}]"
								+ $"\n\tVideoSupport:[{item.FmcUser.isVideoSupported}]");

							// FmcUserForward
							if (item.FmcUser.fmcForwardings == null)
							{
								// Without forwardings nothing more is done for this gateway, and
								// the loop moves on to the next item.
								continue;
							}

							// The helper can succeed and still return a message. That message is
							// then logged as an error without failing the call.
							if (!CALBEREL_DbHelper.SetOrUpdateFmcForwarding(a_dbAccess, item.FmcUser.fmcForwardings, out message))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
								goto BAD_END;
							}

							if (!string.IsNullOrEmpty(message))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
							}

							foreach (FmcForwarding entry in item.FmcUser.fmcForwardings)
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
									"User Forward Data Changed:[{0}] LineNumber:[{1}] Type:[{2}] Time:[{3}] Number Int:[{4}] Number Ext:[{5}] Result:[{6}]\r\n\t{7}",
									entry.changed ? "YES" : "NO", entry.lineName, entry.type, entry.time, entry.numberInt, entry.numberExt, entry.result, entry.message);
							}

							break;

						case Action.delete:
							// A failed user delete is only a warning and does not end the call,
							// unlike the other helper failures here.
							if (!CALBEREL_DbHelper.DeleteFmcUserEntry(a_dbAccess, item, out message))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, message);
							}
							else
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "User LineNumber:[{0}]", item.FmcUser.lineNumber);
							}

							break;

						case Action.get:
							// Same lookup as in set, but without the extra flag.
							if (!CALBEREL_DbHelper.GetFmcUserEntry(a_dbAccess, item, out fmcUser, out message, CALBEREL_DbHelper.GetFMCUserEntryFrom.LineNumber))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
								goto BAD_END;
							}

							if (!CALBEREL_DbHelper.UpdateFmcUserObject(item, fmcUser, out message))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
								goto BAD_END;
							}
							else
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "User LineNumber:[{0}]", item.FmcUser.lineNumber);
							}

							break;

						default:
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "Action [{0}] is not supported here!");
							break;
					}
				}
			}

			return true;
			// Reached only by goto. It marks the call as failed, so Execute answers -ERR with the
			// helper's message.
			BAD_END:
			ErrorString = message;
			Error = true;
			return false;
		}

		/// <summary>
		/// The FmcForwardingPart
		/// </summary>
		/// <param name="a_dbAccess">a_dbAccess an instance of the databse access</param>
		/// <returns></returns>
		private bool DoFmcForwardingAction(DbAccess a_dbAccess)
		{
			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Start DoFmcForwardingAction");

			string message = "";

			// get does no database work. Execute echoes the request items unchanged in the event
			// body.
			switch (ArgXml.action)
			{
				case Action.set:
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Set Forwarding");

					// The whole Items array is passed at once. The loop below then logs changed,
					// result and message of each entry after the helper has run.
					if (!CALBEREL_DbHelper.SetOrUpdateFmcForwarding(a_dbAccess, ArgXml.Items, out message))
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
						goto BAD_END;
					}

					foreach (FmcForwarding entry in ArgXml.Items)
					{
						// A dnd entry is logged by its two state bits, which are tested
						// separately: a state with only externOn set prints Int OFF and Ext ON.
						// Other types log a number only for a direction whose bit is set.
						if (entry.type == ForwardingType.dnd)
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
								"User DND Data Changed:[{0}] LineNumber:[{1}] Int:[{2}] Ext:[{3}] Result:[{4}]\r\n\t{5}",
								entry.changed ? "YES" : "NO", entry.lineName, (entry.state & ForwardState.internOn) != 0 ? "ON" : "OFF", (entry.state & ForwardState.externOn) != 0 ? "ON" : "OFF", entry.result, entry.message);
						}
						else
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
								"User Forward Data Changed:[{0}] LineNumber:[{1}] Type:[{2}] Time:[{3}] Number Int:[{4}] Number Ext:[{5}] Result:[{6}]\r\n\t{7}",
								entry.changed ? "YES" : "NO", entry.lineName, entry.type, entry.time, entry.state.HasFlag(ForwardState.internOn) ? entry.numberInt : "", entry.state.HasFlag(ForwardState.externOn) ? entry.numberExt : "", entry.result, entry.message);
						}
					}

					break;

				case Action.delete:
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Delete Forwarding");

					// Only the first entry with a non-empty lineName is deleted, because the break
					// inside the if leaves the loop after that delete. Entries with an empty
					// lineName before it are skipped.
					foreach (FmcForwarding item in ArgXml.Items)
					{
						if (!String.IsNullOrEmpty(item.lineName))
						{
							if (!CALBEREL_DbHelper.DeleteFmcForwarding(a_dbAccess, item, out message))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
								goto BAD_END;
							}
							else
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Delete Forwarding:[{0}]", item.lineName);
							}

							break;
						}
					}

					break;

				case Action.get:
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Get Forwarding");
					break;

				default:
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "Action [{0}] is not supported here!");
					break;
			}

			return true;
			
			BAD_END:
			ErrorString = message;
			Error = true;
			return false;
		}

		/// <summary>
		/// Runs a conference request against the confRoom, confMember and confMemberFromHeader
		/// tables, by action. set inserts rooms and members, get writes the stored data as XML to
		/// the stream, delete removes members or rooms, update changes member or room fields, and
		/// cleanup removes old rooms. Results are written into the request objects, and the Action
		/// header added to ExecuteResultEvent names what happened. The method returns false only
		/// when a room insert fails or cleanup has no items.
		/// </summary>
		private bool DoConferenceAction(DbAccess a_dbAccess)
		{
			switch (ArgXml.action)
			{
				case Action.set:
				{
					// A transaction is opened only when none is running. runTransaction records
					// whether this method owns it, so the finally block commits only a transaction
					// it opened.
					bool runTransaction = false;
					try
					{
						if (!a_dbAccess.IsTransactionOpen)
						{
							a_dbAccess.OpenTransaction();
							runTransaction = true;
						}

						DataTable dataTable = null;
						// Milliseconds since the DateTime epoch in year 1, not Unix time. Cleanup
						// computes its cutoff the same way, so the two values are comparable. All
						// rooms and members of this call share this one value.
						long timeStampMiliSec = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
						bool success = false;
						
						foreach (Conference room in ArgXml.Items)
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "CallGuid:{0} DBGuid:{1}!", room.guid, room.name);
							// Exist conference already?
							try
							{
								// Room ids are stored in confRoom.id from room.name; the request's
								// guid is only logged.
								success = a_dbAccess.ExecuteWithResult($"SELECT * FROM confRoom WHERE id = '{EscapeSqlValue(room.name)}'", out dataTable);
							}
							catch(Exception ex)
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
							}

							// When the lookup returns false, the room and its members are skipped.
							if (success)
							{
								success = false;

								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Rows.Count = {0}", dataTable.Rows.Count);
								// No row means a new room. Subject and groupName are stored
								// hex-encoded, and both GET and the custom show command decode
								// them. An encoding failure is logged, and an empty string is
								// stored.
								if (dataTable.Rows.Count == 0)
								{
									// New conference
									string subjectString = "", hexError = null;
									if (!String.IsNullOrEmpty(room.subject) && !FsXmlLibHelper.TryStringToHexString(room.subject, ref subjectString, ref hexError))
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
									}
									string groupNameString = "";
									if (!String.IsNullOrEmpty(room.groupName) && !FsXmlLibHelper.TryStringToHexString(room.groupName, ref groupNameString, ref hexError))
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
									}

									room.timeStamp = timeStampMiliSec;

									// isHidden is derived from the HIDDEN bit of room.flags, and
									// the whole flags value is also stored in flags. When the
									// request leaves muteOnJoinFlags null, it falls back to 1, the
									// same default GET uses for a null column.
									string sqlInsertConferenceRoom = string.Format(
										"INSERT INTO '{0}' ('id', 'timeStamp', 'isHidden', 'startTime', 'stopTime', 'cnoServiceId', 'subject', 'groupName', 'language', 'extended', 'moderatorPin', 'memberPin', 'muteOnJoinFlags', 'flags') VALUES('{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}', '{11}', '{12}', '{13}', '{14}');"
										, "confRoom"
										, EscapeSqlValue(room.name)
										, timeStampMiliSec
										, room.flags.HasFlag(ConferenceFlags.HIDDEN) ? 1 : 0
										, room.startTime
										, room.endTime
										, EscapeSqlValue(room.cnoServiceId)
										, subjectString
										, groupNameString
										, room.language.LanguageToString()
										, EscapeSqlValue(room.extended ?? "")
										, EscapeSqlValue(room.moderatorPassword)
										, EscapeSqlValue(room.memberPassword)
										, room.muteOnJoinFlags.HasValue ? (int)room.muteOnJoinFlags.Value : 1
										, (int)room.flags
									);

									// The header is added before the insert runs, so it is present
									// even when the insert fails.
									ExecuteResultEvent.AddHeader("Action", "initialized");

									try
									{
										// A failed room insert ends the whole method, so rooms and
										// members after it are not handled. The finally block
										// still commits what was written, and this room's error
										// text reaches the caller through the event body.
										if (!(success = a_dbAccess.ExecuteWithoutResult(
											sqlInsertConferenceRoom)))
										{
											room.result = Result.error;
											room.message = "\"DB.ExecuteWithoutResult(insertConfRoom)\" returns false or an exception is occurred!";

											return false;
										}
										else
										{
											CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
												"New Conference" +
												"\n\tid: {0}" +
												"\n\tstartTime: {1}" +
												"\n\tstopTime: {2}" +
												"\n\tcnoServiceId: {3}" +
												"\n\tsubject: {4}" +
												"\n\tmoderatorPin: {5}" +
												"\n\tmemberPin: {6}" +
												"\n\tgroupName: {7}" +
												"\n\tlanguage: {8}" +
												"\n\textended: {9} " +
												"\n\tmuteOnJoinFlags: {10}",
												room.name, room.startTime, room.endTime, room.cnoServiceId, room.subject, room.moderatorPassword, room.memberPassword, room.groupName, room.language, room.extended, room.muteOnJoinFlags);
										}
									}
									catch (Exception ex)
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
									}
								}
								else
								{
									// Update existing conference
									ExecuteResultEvent.AddHeader("Action", "add-member");
								}

								// Members are inserted for new and existing rooms alike. A null
								// members array throws here; the exception is caught below and
								// sets Error for the reply. INSERT OR IGNORE leaves a row that
								// conflicts with an existing key untouched, so sending a member
								// again does not change its stored fields.
								foreach (ConferenceMember entry in room.members)
								{
									string hexError = null;
									string displayNameString = "";
									if (!String.IsNullOrEmpty(entry.displayName) && !FsXmlLibHelper.TryStringToHexString(entry.displayName, ref displayNameString, ref hexError))
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
									}

									success = false;

									// Every value is a quoted literal except timeStamp, which is
									// written as a number. isInternal and exFlags go through the
									// helper writers, and GET reads them back with ReadBool and
									// ReadExFlags.
									var sqlInsertOrIgnore = string.Format(
										"INSERT OR IGNORE INTO '{0}' ('id', 'timeStamp', 'dialinId', 'type', 'to_header', 'xmpp', 'displayName', 'dnReference', 'cr_id', 'isInternal', 'exFlags') VALUES('{1}', {2}, '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}', '{11}');"
										, "confMember"
										, EscapeSqlValue(entry.name)
										, timeStampMiliSec
										, EscapeSqlValue(entry.dialinId)
										, entry.type
										, EscapeSqlValue(entry.toHeader)
										, EscapeSqlValue(entry.xmppAddress)
										, displayNameString
										, EscapeSqlValue(entry.dnReference)
										, EscapeSqlValue(room.name)
										, CALBEREL_DbHelper.WriteBool(entry.isInternalUser)
										, CALBEREL_DbHelper.WriteExFlags(entry.extendedFlags)
									);

									// Add Member to Conference if not exist
									try
									{
										success = a_dbAccess.ExecuteWithoutResult(sqlInsertOrIgnore);
									}
									catch (Exception ex)
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
									}

									// The timestamp is set on the member even when the insert
									// failed.
									entry.timeStamp = timeStampMiliSec;

									if (success)
									{
										entry.result = Result.ok;
										StringBuilder stringBuilder = new StringBuilder();

										// Header rows are inserted only after the member insert
										// succeeded. A failed header insert is logged, and the
										// member still keeps Result.ok.
										if (entry.fromHeaders != null && entry.fromHeaders.Count() > 0)
										{
											foreach (string header in entry.fromHeaders)
											{
												success = false;
												if (!String.IsNullOrEmpty(header))
												{
													string sqlInsertHeader = string.Format(
														"INSERT INTO '{0}' ('cm_id', 'from_header') VALUES('{1}', '{2}');"
														, "confMemberFromHeader", EscapeSqlValue(entry.name), EscapeSqlValue(header)
													);

													try
													{
														success = a_dbAccess.ExecuteWithoutResult(sqlInsertHeader);
													}
													catch (Exception ex)
													{
														CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
													}

													if (!success)
													{
														CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG,
															"Could not insert data row ({0}, {1}) to ConfMemberFromHeader",
															entry.name, header
														);
													}
													else
													{
														stringBuilder.AppendFormat("\n\tfrom_header: {0}", header);
													}
												}
											}
										}

										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
											"New Member to the Conference id: {0}" +
											"\n\tid: {1}" +
											"\n\tdialinId: {2}" +
											"\n\ttype: {3}/{9}" +
											"\n\txmpp: {4}" +
											"\n\tdisplayName: {5}" +
											"\n\tdnReference: {6}" +
											"\n\tto_header: {7}{8}",
											room.name, entry.name, entry.dialinId, entry.type, entry.xmppAddress, entry.displayName, entry.dnReference, entry.toHeader, stringBuilder, entry.isInternalUser
										);
									}
									else
									{
										entry.result = Result.error;
										entry.message = "\"DB.ExecuteWithoutResult(insertConfCall)\" returns false or an exception is occurred!";
									}
								}

								List<ConferenceMember> members = new List<ConferenceMember>(room.members);
								room.members = members.ToArray();
							}
						}
					}
					catch (Exception ex)
					{
						// An exception anywhere in the room loop ends the loop and sets Error, so
						// the reply becomes -ERR. The finally block still commits the rows written
						// before it.
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
						ErrorString = ex.Message;
						Error = true;
					}
					finally
					{
						try
						{
							if (runTransaction)
							{
								a_dbAccess.Commit();
							}
						}
						catch (Exception ex)
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
							ErrorString = ex.Message;
							Error = true;
						}
					}

					break;
				}

				case Action.get:
				{
					// The answer is a new dbApiCmd with the same action, written to the stream as
					// XML. The request objects in ArgXml are left unchanged, so the event body
					// echoes the request rather than the answer.
					dbApiCmd result = new dbApiCmd();
					result.action = ArgXml.action;
					List<Conference> resultRooms = new List<Conference>();

					foreach (Conference room in ArgXml.Items)
					{
						string sqlExecute = string.Format("SELECT DISTINCT * "
															+ "FROM {0} "
															+ "WHERE id = '{1}';",
															"confRoom", EscapeSqlValue(room.name));

						DataTable conferenceData;
						// A room is included only when exactly one row matches. Unknown rooms are
						// simply absent from the answer, and no error is raised.
						if (a_dbAccess.ExecuteWithResult(sqlExecute, out conferenceData) && conferenceData.Rows.Count == 1)
						{
							Conference conf = new Conference();

							conf.name = room.name;
							// timeStamp is converted without a DBNull check, so a null column
							// throws and the reply becomes -ERR through Execute's catch. The
							// columns that are checked for DBNull fall back to 0 or an empty
							// string.
							conf.timeStamp = System.Convert.ToInt64(conferenceData.Rows[0]["timeStamp"]);
							conf.startTime = conferenceData.Rows[0]["startTime"] is DBNull ? 0 : System.Convert.ToInt64(conferenceData.Rows[0]["startTime"]);
							conf.endTime = conferenceData.Rows[0]["stopTime"] is DBNull ? 0 : System.Convert.ToInt64(conferenceData.Rows[0]["stopTime"]);
							conf.subject = conferenceData.Rows[0]["subject"] is DBNull ? "" : System.Convert.ToString(conferenceData.Rows[0]["subject"]);
							conf.groupName = conferenceData.Rows[0]["groupName"] is DBNull ? "" : System.Convert.ToString(conferenceData.Rows[0]["groupName"]);
							conf.cnoServiceId = System.Convert.ToString(conferenceData.Rows[0]["cnoServiceId"]);
							conf.language = System.Convert.ToString(conferenceData.Rows[0]["language"]).StringToLanguage();
							conf.moderatorPassword = conferenceData.Rows[0]["moderatorPin"] is DBNull ? "" : System.Convert.ToString(conferenceData.Rows[0]["moderatorPin"]);
							conf.memberPassword = conferenceData.Rows[0]["memberPin"] is DBNull ? "" : System.Convert.ToString(conferenceData.Rows[0]["memberPin"]);
							// The unboxing cast (int)(long) expects SQLite's 64-bit integer. A
							// null column yields the default 1 for both flags and muteOnJoinFlags.
							conf.flags = (ConferenceFlags)(conferenceData.Rows[0]["flags"] is DBNull ? 1 : (int)(long)conferenceData.Rows[0]["flags"]);
							conf.muteOnJoinFlags = (ConferenceMuteOnJoinFlags)(conferenceData.Rows[0]["muteOnJoinFlags"] is DBNull ? 1 : (int)(long)conferenceData.Rows[0]["muteOnJoinFlags"]);

							string hexError = null;
							// Subject and groupName were written hex-encoded by set. A value that
							// does not decode is logged and returned as stored.
							if (!String.IsNullOrEmpty(conf.subject))
							{
								string outString = null;
								if (FsXmlLibHelper.TryHexStringToString(conf.subject, ref outString, ref hexError))
								{
									conf.subject = outString;
								}
								else
								{
									CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
								}
							}
							if (!String.IsNullOrEmpty(conf.groupName))
							{
								string outString = null;
								if (FsXmlLibHelper.TryHexStringToString(conf.groupName, ref outString, ref hexError))
								{
									conf.groupName = outString;
								}
								else
								{
									CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
								}
							}

							List<ConferenceMember> confMembers = new List<ConferenceMember>();
							
							// Only the members named in the request are looked up, each by its id.
							// Members without exactly one row are left out of the answer.
							foreach (ConferenceMember member in room.members)
							{
								sqlExecute = $"SELECT DISTINCT * FROM confMember WHERE id = '{EscapeSqlValue(member.name)}';";

								DataTable memberData;
								if (a_dbAccess.ExecuteWithResult(sqlExecute, out memberData) && memberData.Rows.Count == 1)
								{
									ConferenceMember memb = new ConferenceMember();
									memb.name = member.name;
									memb.dialinId = memberData.Rows[0]["dialinId"] is DBNull ? "" : System.Convert.ToString(memberData.Rows[0]["dialinId"]);
									memb.timeStamp = System.Convert.ToInt64(memberData.Rows[0]["timeStamp"]);
									memb.toHeader = System.Convert.ToString(memberData.Rows[0]["to_header"]);
									memb.uuid = memberData.Rows[0]["uuid"] is DBNull ? "" : System.Convert.ToString(memberData.Rows[0]["uuid"]);
									memb.xmppAddress = memberData.Rows[0]["xmpp"] is DBNull ? "" : System.Convert.ToString(memberData.Rows[0]["xmpp"]);
									memb.displayName = memberData.Rows[0]["displayName"] is DBNull ? "" : System.Convert.ToString(memberData.Rows[0]["displayName"]);
									memb.dnReference = memberData.Rows[0]["dnReference"] is DBNull ? "" : System.Convert.ToString(memberData.Rows[0]["dnReference"]);

									if (!String.IsNullOrEmpty(memb.displayName))
									{
										string outString = null;
										if (FsXmlLibHelper.TryHexStringToString(memb.displayName, ref outString, ref hexError))
										{
											memb.displayName = outString;
										}
										else
										{
											CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
										}
									}

									// Role and flag columns are read back with the converters that
									// match what set wrote: StringToRole for type, ReadBool and
									// ReadExFlags for the helper-written columns.
									memb.type = System.Convert.ToString(memberData.Rows[0]["type"]).StringToRole();
									memb.isInternalUser = CALBEREL_DbHelper.ReadBool(memberData.Rows[0]["isInternal"]);
									memb.extendedFlags = CALBEREL_DbHelper.ReadExFlags(memberData.Rows[0]["exFlags"]);

									// fromHeaders stays unset when the member has no header rows,
									// and empty header values are dropped.
									sqlExecute = $"SELECT DISTINCT * FROM confMemberFromHeader WHERE cm_id = '{EscapeSqlValue(member.name)}';";
									DataTable memberHeaderData;
									if (a_dbAccess.ExecuteWithResult(sqlExecute, out memberHeaderData) && memberHeaderData.Rows.Count >= 1)
									{
										List<string> headerList = new List<string>();

										foreach (DataRow headerRow in memberHeaderData.Rows)
										{
											if (!String.IsNullOrEmpty(((string)headerRow["from_header"])))
											{
												headerList.Add(((string)headerRow["from_header"]));
											}
										}
										memb.fromHeaders = headerList.ToArray();
									}

									confMembers.Add(memb);
								}
							}
							conf.members = confMembers.ToArray();

							resultRooms.Add(conf);
						}
					}

					result.Items = resultRooms.ToArray();
					
					try
					{
						string message = null;
						string xmlString = result.ObjectToXmlString(ref message);
						if (!string.IsNullOrEmpty(message))
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
						}

						// The XML goes straight to the stream, and Execute still appends +OK or
						// -ERR after it.
						if (xmlString != null)
						{
							Context.Stream.Write(xmlString);
						}
						else
						{
							Context.Stream.Write("-ERR");
						}
					}
					catch (Exception ex)
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
						Context.Stream.Write(string.Format("-ERR {0}", ex.Message));
					}

					break;
				}

				case Action.delete:
				{
					// A room that lists members has only those member rows deleted, and the room
					// row is kept. A room with no members listed has its room row deleted instead.
					// The result of each item goes into the request and so into the event body.
					foreach (Conference room in ArgXml.Items)
					{
						if (room.members != null && room.members.Length != 0)
						{
							foreach (ConferenceMember member in room.members)
							{
								var sqlDelete = $"DELETE FROM confMember WHERE id = '{EscapeSqlValue(member.name)}';";

								try
								{
									// The header is added once per member, before the delete runs.
									ExecuteResultEvent.AddHeader("Action", "del-member");

									if (a_dbAccess.ExecuteWithoutResult(sqlDelete))
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Delete member[{0}] successfully!",
											member.name);
										member.result = Result.ok;
									}
									else
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "Could not delete member[{0}]!",
											member.name);
										member.result = Result.error;
									}
								}
								catch (Exception ex)
								{
									CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
								}
							}
						}
						else
						{
							var sqlDelete = $"DELETE FROM confRoom WHERE id = '{EscapeSqlValue(room.name)}';";

							try
							{
								ExecuteResultEvent.AddHeader("Action", "conference-destroy");

								if (a_dbAccess.ExecuteWithoutResult(sqlDelete))
								{
									CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Delete conference[{0}] successfully!", room.name);
									room.result = Result.ok;
								}
								else
								{
									CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "Could not delete conference[{0}]!", room.name);
									room.result = Result.error;
								}
							}
							catch (Exception ex)
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
							}
						}
					}

					break;
				}

				case Action.update:
				{
					// Each room is handled by its actionExtension; other values are ignored.
					foreach (Conference room in ArgXml.Items)
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "UPDATE conference: action={2}, CallGuid:{0} DBGuid:{1}!",
							room.guid, room.name, room.actionExtension);

						switch (room.actionExtension)
						{
							case ActionExtension.UpdateMembers:
							{
								int numMembersChanged = 0;

								// The params decide the kind of update. A SetType param wins over
								// SetFlags, and a member with neither param, or with no params at
								// all, gets the full-field update.
								foreach (ConferenceMember member in room.members)
								{
									// fullUpdate stays true only for the full-field update; only that
									// path replaces the from-headers and counts toward the
									// update-member header.
									bool fullUpdate = true;
									member.result = Result.ok;
									string sql = null;
									
									var setType = member.param?.FirstOrDefault(p => p.name == "SetType");
									if (setType != null)
									{
										sql = string.Format("UPDATE {0} SET type='{1}' WHERE id='{2}';",
															"confMember", member.type, EscapeSqlValue(member.name));

										fullUpdate = false;
									}
									else
									{
										// SetFlags writes member.extendedFlags. With a non-empty
										// param value, that value is a mask of the bits the caller
										// may change, and the stored bits outside the mask are
										// merged back in. Example: stored 0110, requested 0001 and
										// mask 0011 differ on the mask (0010 against 0001), so
										// 0001 | (0110 & 1100) = 0101 is written. Requested bits
										// outside the mask are kept as sent.
										var flagParam = member.param?.FirstOrDefault(p => p.name == "SetFlags");
										if (flagParam != null)
										{
											// Prevent from unset internal flags - e.g. vip
											ConfMemberExtendedFlags flags = member.extendedFlags;

											if (!string.IsNullOrEmpty(flagParam.Value))
											{
												ConfMemberExtendedFlags externalFlags = CALBEREL_DbHelper.ReadExFlags(flagParam.Value);
												
												string sqlSelect = string.Format(
													"SELECT DISTINCT {0}.exFlags as exFlags FROM {0} WHERE id = '{1}';",
													"confMember", EscapeSqlValue(member.name));

												// A failed read, or any count other than one row,
												// marks only this member as failed and skips its
												// write.
												if (!a_dbAccess.ExecuteWithResult(sqlSelect, out var rows))
												{
													member.result = Result.error;
													continue;
												}

												if(rows.Rows?.Count != 1)
												{
													member.result = Result.error;
													continue;
												}

												// Values in database
												ConfMemberExtendedFlags oldFlags = CALBEREL_DbHelper.ReadExFlags(rows.Rows[0]["exFlags"]);

												// Only the bits named in SetFlags are compared; if
												// the stored value already matches the request on
												// those bits, nothing is written and the member
												// keeps Result.ok.
												if ((oldFlags & externalFlags) == (flags & externalFlags))
												{
													continue; // No change for external flags
												}

												// Restore internal flags
												flags |= oldFlags & ~externalFlags;
											}
											
											// With an empty param value, no stored flags are read
											// and the requested flags are written unchanged.
											sql = string.Format(
												"UPDATE {0} SET exFlags='{1}' WHERE id='{2}';",
												"confMember",
												CALBEREL_DbHelper.WriteExFlags(flags),
												EscapeSqlValue(member.name)
											);

											fullUpdate = false;
										}
										else
										{
											// Stored hex-encoded, as SET writes it and GET reads it.
											string displayNameString = "", hexError = null;
											// An encoding failure is logged, and an empty
											// displayName is written.
											if (!String.IsNullOrEmpty(member.displayName) && !FsXmlLibHelper.TryStringToHexString(member.displayName, ref displayNameString, ref hexError))
											{
												CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
											}
											sql = string.Format("UPDATE {0} SET dialinId='{1}', type='{2}', xmpp='{3}', displayName='{4}', dnReference='{5}' WHERE id='{6}';",
																"confMember", EscapeSqlValue(member.dialinId), member.type, EscapeSqlValue(member.xmppAddress),
																displayNameString, EscapeSqlValue(member.dnReference), EscapeSqlValue(member.name));
										}
									}

									// Each member gets its own transaction when none is open, so
									// updates are committed member by member. The continue
									// statements inside the try still run the finally block, which
									// commits.
									bool runTransaction = false;
									try
									{
										if (!a_dbAccess.IsTransactionOpen)
										{
											a_dbAccess.OpenTransaction();
											runTransaction = true;
										}

										if (!a_dbAccess.ExecuteWithoutResult(sql))
										{
											member.result = Result.error;
											CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG,
												"Could not UPDATE member {0}",
												member.name);
											continue;
										}

										// The member is counted before the header replacement, so
										// the update-member header is added even if the header
										// writes then fail.
										if (fullUpdate)
										{
											numMembersChanged++;
											// Remove member from header...
											try
											{
												// Headers are replaced, not merged: all stored rows
												// for the member are deleted first, so a request
												// without fromHeaders clears them.
												var sqlRemove = string.Format("DELETE FROM {0} WHERE cm_id='{1}';",
																				"confMemberFromHeader",
																				EscapeSqlValue(member.name)
												);

												if (!a_dbAccess.ExecuteWithoutResult(sqlRemove))
												{
													member.result = Result.error;
													CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG,
														"Could not delete member from header for the member {0}",
														member.name
													);
													continue;
												}

												if (member.fromHeaders == null || member.fromHeaders.Length==0)
												{
													continue;
												}

												// headers starts as a copy of the request's list,
												// and each entry whose insert fails is removed. The
												// member's fromHeaders in the event body therefore
												// lists only the headers that were stored.
												var headers = new List<string>(member.fromHeaders);

												foreach(var header in member.fromHeaders)
												{
													var sqlAdd = string.Format("INSERT INTO {0} ('cm_id', 'from_header') VALUES('{1}', '{2}');",
															"confMemberFromHeader",
															EscapeSqlValue(member.name),
															EscapeSqlValue(header)
														);

													try
													{
														if (!a_dbAccess.ExecuteWithoutResult(sqlAdd))
														{
															headers.Remove(header);
															CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG,
																"Could not insert member from header for the member {0}",
																member.name
															);

														}
													}
													catch (Exception ex)
													{
														headers.Remove(header);
														CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
													}
												}
												member.fromHeaders = headers.ToArray();
											}
											catch (Exception ex)
											{
												member.result = Result.error;
												CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
											}
										}
									}
									catch (Exception ex)
									{
										member.result = Result.error;
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
									}
									finally
									{
										try
										{
											if (runTransaction)
											{
												a_dbAccess.Commit();
											}
										}
										catch (Exception ex)
										{
											CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
										}
									}
								}

								// SetType and SetFlags updates do not count, and neither do full
								// updates whose UPDATE failed, so they add no header.
								if (numMembersChanged > 0)
								{
									ExecuteResultEvent.AddHeader("Action", "update-member");
								}

								break;
							}

							case ActionExtension.UpdateRoom:
							{
								// Only one change is applied per room, chosen in this order: a
								// non-null muteOnJoinFlags, then the RoomSetHidden flag, then add,
								// remove or toggle flags. A room with none of these reports
								// nothingToDo.
								if (room.muteOnJoinFlags != null)
								{
									CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Change muteOnJoinFlags: {0}",
										room.muteOnJoinFlags);

									StringBuilder sqlStatement = new StringBuilder();
									sqlStatement.AppendFormat("UPDATE {0} ", "confRoom");
									// {1} takes the numeric flags value and {0} the quoted room
									// id, in the order of the arguments given.
									sqlStatement.AppendFormat("SET muteOnJoinFlags={1} WHERE id='{0}'",
										EscapeSqlValue(room.name), (int)room.muteOnJoinFlags);
									try
									{
										if (!a_dbAccess.ExecuteWithoutResult(sqlStatement.ToString()))
										{
											room.result = Result.error;
											room.message =
												string.Format("Could not UPDATE conference {0}", room.name);
											CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, room.message);
											continue;
										}
										else
										{
											room.result = Result.ok;
										}
									}
									catch (Exception ex)
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
										room.result = Result.error;
										room.message = ex.Message;
									}
								}
								else if ((room.actionExtensionFlags & ActionExtensionFlags.RoomSetHidden) != 0)
								{
									CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Change hidden.");

									StringBuilder sqlStatement = new StringBuilder();

									sqlStatement.AppendFormat("UPDATE {0} ", "confRoom");

									// Only isHidden is written, from the HIDDEN bit; the flags
									// column keeps its stored value.
									sqlStatement.AppendFormat("SET isHidden={1} WHERE id='{0}'", EscapeSqlValue(room.name),
															(room.flags & ConferenceFlags.HIDDEN) != 0 ? 1 : 0);

									try
									{
										if (!a_dbAccess.ExecuteWithoutResult(sqlStatement.ToString()))
										{
											room.result = Result.error;
											room.message =
												string.Format("Could not UPDATE conference (isHidden) {0}", room.name);
											CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, room.message);
											continue;
										}
										else
										{
											room.result = Result.ok;
										}
									}
									catch (Exception ex)
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
										room.result = Result.error;
										room.message = ex.Message;
									}
								}
								else if ((room.actionExtensionFlags & (ActionExtensionFlags.RoomAddFlags | ActionExtensionFlags.RoomRemoveFlags | ActionExtensionFlags.RoomToggleFlags)) != 0)
								{
									// Flags
									CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Change flags: {0}",
										room.actionExtensionFlags);

									try
									{
										bool success = true;
										bool updated = true;

										long newFlags = (long)room.flags;
										// TOGGLE without SET or CLEAR skips the read and the write
										// entirely, yet it still counts as updated and reports
										// Result.ok.
										updated = (room.actionExtensionFlags & (ActionExtensionFlags.RoomAddFlags | ActionExtensionFlags.RoomRemoveFlags)) != 0;
										if (updated)
										{
											string sqlStatement = string.Format("SELECT flags FROM {0} WHERE id = '{1}'", "confRoom", EscapeSqlValue(room.name));
											DataTable dataTable;

											if (!a_dbAccess.ExecuteWithResult(sqlStatement, out dataTable) || dataTable.Rows?.Count!=1)
											{
												success = false;
											}

											if (success)
											{
												// The (long) unboxing expects SQLite's 64-bit
												// integer. A null column counts as no flags set.
												long oldFlags = dataTable.Rows[0]["flags"] is DBNull ? 0 : (long)dataTable.Rows[0]["flags"];
								
												// Add wins when both the add and the remove bits are
												// set. Example: stored 0101 with requested 0010 and
												// RoomAddFlags gives 0111 and a write; requested
												// 0100 with RoomRemoveFlags gives 0001; adding a bit
												// that is already set gives an unchanged value.
												if ((room.actionExtensionFlags & ActionExtensionFlags.RoomAddFlags) != 0)
												{
													newFlags = oldFlags | (int)room.flags;
												}
												else
												{
													newFlags = oldFlags & ~((int)room.flags);
												}
												// A write that would leave the stored flags
												// unchanged is skipped and the room reports
												// Result.nothingToDo.
												updated = newFlags != oldFlags;
											}
										}

										if (success && updated)
										{
											StringBuilder sqlStatement = new StringBuilder();
											sqlStatement.AppendFormat("UPDATE {0} ", "confRoom");
											sqlStatement.AppendFormat("SET flags={1} WHERE id='{0}'", EscapeSqlValue(room.name), newFlags);
											success = a_dbAccess.ExecuteWithoutResult(sqlStatement.ToString());
										}

										// On failure, the continue skips the update-room header
										// below for this room.
										if (!success)
										{
											room.result = Result.error;
											room.message = string.Format("Could not UPDATE conference (flags) {0}", room.name);
											CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, room.message);
											continue;
										}
										else
										{
											room.result = updated ? Result.ok : Result.nothingToDo;
										}
									}
									catch (Exception ex)
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
										room.result = Result.error;
										room.message = ex.Message;
									}
								}
								else
								{
									// No change
									room.result = Result.nothingToDo;
								}

								// Added for every room that reaches this point, including rooms
								// with nothingToDo and rooms whose update threw. Only the failures
								// that continue above skip it.
								ExecuteResultEvent.AddHeader("Action", "update-room");

								break;
							}

							default:
								break;
						}
					}

					break;
				}

				case Action.cleanup:
				{
					try
					{
						StringBuilder sqlDeleteConferenceRooms = new StringBuilder();
						// Rooms whose timeStamp is more than five minutes older than now are
						// deleted, using the same millisecond base as the set timestamp. The
						// statement touches only confRoom, not member rows.
						DateTime olderThan = DateTime.UtcNow;
						// Delete all conferences, which are olger than 5 minutes (timed out, never used ...)
						olderThan = olderThan.AddMinutes(-5);
						long olderThanMs = olderThan.Ticks / TimeSpan.TicksPerMillisecond;

						sqlDeleteConferenceRooms.AppendFormat("DELETE FROM {0} WHERE timeStamp < '{1}'",
																"confRoom", olderThanMs);

						// A single item with an empty name means no room is spared. Otherwise each
						// named room is excluded: items A and B build DELETE FROM confRoom WHERE
						// timeStamp < 'N' AND id != 'A' AND id != 'B'; where N is the cutoff.
						if (ArgXml.Items.Count() == 1 && string.IsNullOrEmpty(((Conference)ArgXml.Items[0]).name))
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
								"Cleanup (delete) all conferences!");
						}
						else if (ArgXml.Items.Count() >= 1)
						{
							foreach (Conference room in ArgXml.Items)
							{
								sqlDeleteConferenceRooms.AppendFormat(" AND id != '{0}'", EscapeSqlValue(room.name));

								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
									"Cleanup (delete) not the conference {0}!", room.name);
							}
						}
						else
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "Could not do CleanUp!");
							Error = true;
							ErrorString = "Could not do CleanUp!";
							return false;
						}

						sqlDeleteConferenceRooms.Append(";");

						string sqlString = sqlDeleteConferenceRooms.ToString();

						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, sqlString);
						
						try
						{
							// A failed delete is only logged, and the call still ends with +OK and
							// the cleanup header.
							if (a_dbAccess.ExecuteWithoutResult(sqlString))
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
									"Cleanup (delete) conference rooms successfully!");
							}
							else
							{
								CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR,
									"Could not cleanup (delete) conference rooms!");
							}
						}
						catch (Exception ex)
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
						}
					}
					catch (Exception ex)
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
					}

					ExecuteResultEvent.AddHeader("Action", "cleanup");
					break;
				}

				case Action.unknown:

				default:
				{
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "The ActionType may not be \"Unknown\"!");
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Writes or deletes rows of cnoData, one per dial-parameter item, and the delete selects
		/// rows by gwName. Items are handled in order with no transaction, so an invalid item stops
		/// the loop after the earlier items are already written. Other actions, get included, are
		/// only logged and answered with +OK.
		/// </summary>
		private bool DoCnoAction(DbAccess a_dbAccess)
		{
			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Start DoCnoAction");

			switch (ArgXml.action)
			{
				case Action.set:
				{
					foreach (DialParameter dialParameter in ArgXml.Items)
					{
						// An item without gwName or countryCode ends the whole request with -ERR,
						// and the items before it stay written.
						if (string.IsNullOrEmpty(dialParameter.gwName) || string.IsNullOrEmpty(dialParameter.countryCode))
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, ErrorString = "gwName and countryCode may not be null or empty!");
							Error = true;
							return false;
						}

						// INSERT OR REPLACE replaces a row that conflicts on a unique key, so
						// sending a gateway's parameters again overwrites them. internalLength is
						// formatted from the item as it is; every other value passes through
						// EscapeSqlValue.
						var sqlInsert = string.Format("INSERT OR REPLACE INTO '{0}' ('gwName', 'countryCode', 'areaCode', 'homeNumber', 'internationalDialPrefix', 'longDistanceDialPrefix', 'internalLength', 'extended_1', 'extended_2') VALUES('{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}');",
											"cnoData",
											EscapeSqlValue(dialParameter.gwName),
											EscapeSqlValue(dialParameter.countryCode),
											EscapeSqlValue(dialParameter.areaCode),
											EscapeSqlValue(dialParameter.homeNumber),
											EscapeSqlValue(dialParameter.internationalDialPrefix),
											EscapeSqlValue(dialParameter.longDistanceDialPrefix),
											dialParameter.internalLength,
											EscapeSqlValue(dialParameter.extended_1),
											EscapeSqlValue(dialParameter.extended_2)
											);
						try
						{
							// A failed write is answered with -ERR.
							if (!a_dbAccess.ExecuteWithoutResult(sqlInsert))
							{
								// The text of the failed statement becomes the -ERR message, and
								// later items are still written.
								ErrorString = $"Error occurred while -> {sqlInsert}";
								Error = true;
							}
						}
						catch (Exception ex)
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
							ErrorString = ex.Message;
							Error = true;
						}
					}

					break;
				}

				case Action.delete:
				{
					foreach (DialParameter dialParameter in ArgXml.Items)
					{
						if (string.IsNullOrEmpty(dialParameter.gwName))
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, ErrorString = "gwName may not be null or empty!");
							Error = true;
							return false;
						}

						var sqlDelete = $"DELETE FROM cnoData WHERE gwName = '{EscapeSqlValue(dialParameter.gwName)}';";

						try
						{ 
							// The result of the delete is not checked, so a gwName with no row
							// still ends with +OK.
							a_dbAccess.ExecuteWithoutResult(sqlDelete);
						}
						catch (Exception ex)
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
						}
					}

					break;
				}

				case Action.unknown:
				default:
				{
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "The ActionType may not be \"Unknown\"!");

					break;
				}
			}

			return true;
		}

		/// <summary>
		/// The Action part InternalNumberMap
		/// </summary>
		/// <param name="a_dbAccess">a_dbAccess an instance of the databse access</param>
		/// <returns>true if succeeded else false</returns>
		private bool DoInternalNumberMapAction(DbAccess a_dbAccess)
		{
			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Start DoInternalNumberMapAction");

			var success = false;
			// Exactly one InternalNumberMap item is required. Otherwise the method returns false
			// without setting Error; Execute ignores that return value, so the reply is still +OK.
			var item = ArgXml.Items[0] as InternalNumberMap;
			if (ArgXml.Items.Length != 1 || item== null)
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "Wrong item number or type");
				return success;
			}

			switch (ArgXml.action)
			{
				case Action.set:
					// set starts as successful. Each non-null entry becomes its own INSERT, and a
					// failed one marks the call failed while the remaining entries are still
					// attempted.
					success = true;

					// Write new entries
					if (item.Entry != null)
					{
						foreach (var entry in item.Entry)
						{
							if (entry != null)
							{
								var sql = $"INSERT INTO 'internalNumberMap' ('number', 'gwName') VALUES ('{EscapeSqlValue(entry.number)}', '{EscapeSqlValue(entry.gwName)}')";

								// A number that is not written (e.g. one already mapped) is answered with -ERR.
								try
								{
									if (!a_dbAccess.ExecuteWithoutResult(sql))
									{
										success = false;
										ErrorString = $"Error occurred while -> {sql}";
										Error = true;
									}
								}
								catch (Exception ex)
								{
									CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
									success = false;
									ErrorString = ex.Message;
									Error = true;
								}
							}
						}
					}
					break;

				case Action.get:
					// Builds a quoted IN list from all requested numbers: numbers 100 and 200 give
					// where number IN ('100', '200'). A null Entry makes Select throw, and Execute
					// answers with -ERR.
					string inNumbers = string.Join(", ", item.Entry.Select(x => "'" + EscapeSqlValue(x.number) + "'"));
					var sqlSelect = $"SELECT * FROM 'internalNumberMap' where number IN ({inNumbers})";
					dbApiCmd outCmd = new dbApiCmd();
					outCmd.action = ArgXml.action;
					DataTable dt = null;

					try
					{
						success = a_dbAccess.ExecuteWithResult(sqlSelect, out dt);
					}
					catch (Exception ex)
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
					}

					// With no matching rows, outCmd is written with its Items left unset.
					if (success && dt.Rows.Count > 0)
					{
						var entries = new List<InternalNumberMapEntry>();
						foreach (DataRow entry in dt.Rows)
						{
							entries.Add(new InternalNumberMapEntry()
							{
								number = entry["number"].ToString(),
								gwName = entry["gwName"].ToString()
							});
						}
						outCmd.Items = new object[] { new InternalNumberMap() { Entry = entries.ToArray() } };
					}

					try
					{
						string message = null;
						string xmlString = outCmd.ObjectToXmlString(ref message);
						if (!string.IsNullOrEmpty(message))
						{
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, message);
						}

						if (xmlString != null)
						{
							Context.Stream.Write(xmlString);
						}
						else
						{
							Context.Stream.Write("-ERR");
						}
					}
					catch (Exception ex)
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
						Context.Stream.Write(string.Format("-ERR {0}", ex.Message));
					}
					break;

				case Action.delete:
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Delete InternalNumberMap");
					// Deletes every mapping of the gateway named by the first entry. The numbers
					// and any later entries are not used.
					var sqlDelete = $"DELETE FROM internalNumberMap WHERE gwName = '{EscapeSqlValue(item.Entry[0].gwName)}'";
					success = a_dbAccess.ExecuteWithoutResult(sqlDelete);

					if (!success)
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "Error deleting internalNumberMap");
					}
					else
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "internalNumberMap emptied");
					}
					break;

				default:
				{
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR,
						$"Actiontype '{Enum.GetName(typeof(Action), ArgXml.action)}' for internalNumberMap is not supported.");

					break;
				}
			}

			// Execute ignores this value; only the Error set in the set case turns the reply into
			// -ERR.
			return success;
		}

		/// <summary>
		/// Answers the custom command with a plain-text listing of confRoom, confMember or
		/// fmcGwData rows, or reloads the database connection. Words are split on spaces only and
		/// matched case-sensitively, so the quotes shown in the help text are not removed and a
		/// quoted word is not recognized. The first word after a target that is neither an option
		/// nor a target becomes the filter.
		/// </summary>
		private void DoCustomAction()
		{
			enumCustomOption customOption = enumCustomOption.EMPTY;
			enumCustomTarget customTarget = enumCustomTarget.EMPTY;
			string customTargetArg = string.Empty;

			// Later option or target words override earlier ones. The leading word custom falls
			// into the default case and is ignored, because no target is set yet. Example: custom
			// -s confRoom 1234 gives SHOW, CONF_ROOM and filter 1234.
			foreach (string customArg in Context.Arguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				switch (customArg)
				{
					// options ...
					case "-s":
					case "--show":
						customOption = enumCustomOption.SHOW;
						break;

					// targets
					case "confRoom":
						customTarget = enumCustomTarget.CONF_ROOM;
						break;

					case "confMember":
						customTarget = enumCustomTarget.CONF_MEMBER;
						break;

					case "sipGw":
						customTarget = enumCustomTarget.SIP_GW;
						break;

					// Debug ...
					case "-r":
					case "--reload":
						customOption = enumCustomOption.RELOAD_CONNECTION;
						break;

					// Maybe the targetFilter ...
					default:
					{
						if (customTarget != enumCustomTarget.EMPTY && string.IsNullOrEmpty(customTargetArg))
						{
							customTargetArg = customArg;
						}
						break;
					}
				}
			}

			if (customOption == enumCustomOption.EMPTY)
			{
				Context.Stream.Write("Error: No valid option is set!");

				return;
			}

			// Reload works without a target, but show requires one.
			if (customTarget == enumCustomTarget.EMPTY && customOption != enumCustomOption.RELOAD_CONNECTION)
			{
				Context.Stream.Write("Error: No valid target is set!");

				return;
			}

			StringBuilder sql = new StringBuilder();

			switch(customOption)
			{
				case enumCustomOption.SHOW:
					sql.Append("SELECT * ");
					break;

				case enumCustomOption.RELOAD_CONNECTION:
					CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.NOTICE, "Reload CALBEREL DB connection!");

					// The reply is +OK or -Err with a newline, and Execute then appends its own
					// +OK.
					if (CALBERELDb.ReloadOrOpenConnection())
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.NOTICE, "CALBEREL DB connection reloaded successfully!");
						Context.Stream.Write("+OK\n");
					}
					else
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "Error while reloading CALBEREL DB connection!");
						Context.Stream.Write("-Err\n");
					}

					return;
			}

			string result = "\tNo results\n\n";

			switch(customTarget)
			{
				case enumCustomTarget.CONF_ROOM:
				{
					// The filter is matched against memberPin: filter 1234 gives SELECT * FROM
					// confRoom WHERE memberPin = '1234';.
					if(string.IsNullOrEmpty(customTargetArg))
					{
						sql.AppendFormat("FROM {0};", "confRoom");
					}
					else
					{
						sql.AppendFormat("FROM {0} WHERE memberPin = '{1}';", "confRoom", EscapeSqlValue(customTargetArg));
					}
					break;
				}
				case enumCustomTarget.CONF_MEMBER:
				{
					if (customOption == enumCustomOption.SHOW)
					{
						// For members, the SELECT * prefix is replaced by a join with confRoom, so
						// each row also carries its room's memberPin, and rows are ordered by it.
						// A filter limits the rows to that memberPin.
						sql.Clear(); // No select all!
						sql.AppendFormat("SELECT DISTINCT {0}.id as id, {0}.type as type, {0}.to_header as to_header, {0}.cr_id as cr_id, {1}.memberPin as memberPin, {0}.isInternal as isInternal, {0}.dialinId as dialinId, {0}.exFlags as exFlags, {0}.timeStamp as timeStamp, {0}.displayName as displayName, {0}.extended as extended, {0}.xmpp as xmpp\r\n" +
										"                                        FROM {0}, {1}\r\n" +
										"                                        WHERE {0}.cr_id = {1}.id" + (string.IsNullOrEmpty(customTargetArg) ? "" : " AND {1}.memberPin = '{2}'") + "\r\n" +
										"                                        ORDER BY {1}.memberPin ASC;",
										"confMember", "confRoom", EscapeSqlValue(customTargetArg));
					}


					break;
				}

				case enumCustomTarget.SIP_GW:
				{
					// A filter word is accepted but not used for gateways.
					sql.AppendFormat("FROM {0};", "fmcGwData"); 
					break;
				}
			}

			// The statement is echoed before it runs.
			Context.Stream.Write($"Execute: {sql}\n\n");

			// Uses its own database access, separate from the one Execute opens.
			using (DbAccess dbAccess = CALBERELDb.AccessDatabase())
			{
				if (dbAccess.ExecuteWithResult(sql.ToString(), out DataTable resultRows))
				{
					if (resultRows != null && resultRows.Rows != null && resultRows.Rows.Count > 0)
					{
						// The builder is reused to collect the listing, so only the final text is
						// written. With no rows or a failed query, the stream gets the No results
						// text.
						sql.Clear();
						switch (customTarget)
						{
							case enumCustomTarget.CONF_ROOM:
								foreach (DataRow row in resultRows.Rows)
								{
									sql.AppendFormat("Conference DBGuid:{0}\n", row["id"]);
									sql.AppendFormat("\ttimeStamp:{0}\n", row["timeStamp"]);
									sql.AppendFormat("\tstartTime:{0}\n", (row["startTime"] is DBNull) ? 0 : row["startTime"]);
									sql.AppendFormat("\tendTime:{0}\n", (row["stopTime"] is DBNull) ? 0 : row["stopTime"]);
									string hexError = null;
									string outString = "";
									// subject and groupName are stored hex-encoded and decoded for
									// display. A null column is decoded as an empty string.
									if(!FsXmlLibHelper.TryHexStringToString(  row["subject"] is DBNull ? "" :  (string)row["subject"], ref outString, ref hexError))
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
									}
									sql.AppendFormat("\tsubject:{0}\n", outString);
									if (!FsXmlLibHelper.TryHexStringToString(row["groupName"] is DBNull ? "" : (string)row["groupName"], ref outString, ref hexError))
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
									}
									sql.AppendFormat("\tgroupName:{0}\n", outString);
									sql.AppendFormat("\tcnoServiceId:{0}\n", row["cnoServiceId"]);
									sql.AppendFormat("\tlanguage:{0}\n", ((string)row["language"]).StringToLanguage());
									sql.AppendFormat("\tmoderatorPin:{0}\n", row["moderatorPin"] is DBNull ? "" : row["moderatorPin"]);
									sql.AppendFormat("\tmeetingId/memberPin:{0}\n", row["memberPin"] is DBNull ? "" : row["memberPin"]);
									// A null flags or muteOnJoinFlags column is shown as the
									// default 1, as in the conference get.
									sql.AppendFormat("\tflags: {0}\n", (ConferenceFlags)(row["flags"] is DBNull ? 1 : (int)(long)row["flags"]));
									sql.AppendFormat("\tmuteOnJoinFlags: {0}\n", (ConferenceMuteOnJoinFlags)(row["muteOnJoinFlags"] is DBNull ? 1 : (int)(long)row["muteOnJoinFlags"]));
									sql.AppendFormat("\textended:{0}\n", row["extended"] is DBNull ? "" : row["extended"]);
									sql.AppendLine();
								}

								break;

							case enumCustomTarget.CONF_MEMBER:
								foreach (DataRow row in resultRows.Rows)
								{
									if (row.Table.Columns.Contains("memberPin"))
									{
										sql.AppendFormat("\tmeetingId/memberPin:{0}\n", row["memberPin"] is DBNull ? "" : row["memberPin"]);
									}

									sql.AppendFormat("\ttimeStamp:{0}\n", row["timeStamp"]);
									sql.AppendFormat("\tdialinId:{0}\n", row["dialinId"] is DBNull ? "" : row["dialinId"]);
									sql.AppendFormat("\ttype:{0}\n", (row["type"] is DBNull) ? Role.unknown : ((string)row["type"]).StringToRole());
									sql.AppendFormat("\tto_header:{0}\n", row["to_header"] is DBNull ? "" : row["to_header"]);
									string hexError = null;
									string outString = "";
									if(!FsXmlLibHelper.TryHexStringToString( row["displayName"]is DBNull ? "" : (string)row["displayName"], ref outString, ref hexError))
									{
										CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, hexError);
									}
									sql.AppendFormat("\tdisplayName:{0}\n", outString);
									sql.AppendFormat("\txmpp:{0}\n", row["xmpp"] is DBNull ? "" : row["xmpp"]);
									sql.AppendFormat("\tisInternal:{0}\n", row["isInternal"] is DBNull ? 0 : row["isInternal"]);
									// exFlags is read through the same helper as the conference
									// get, and a null column shows EMPTY.
									sql.AppendFormat("\texFlags: {0}\n", row["exFlags"] is DBNull ? ConfMemberExtendedFlags.EMPTY : CALBEREL_DbHelper.ReadExFlags(row["exflags"]));
									sql.AppendFormat("\textended:{0}\n", row["extended"] is DBNull ? "" : row["extended"]);
									sql.AppendLine();
								}

								break;

							case enumCustomTarget.SIP_GW:
								foreach (DataRow row in resultRows.Rows)
								{
									sql.AppendFormat("SIP Gateway:{0}\n", row["gwName"]);
									sql.AppendFormat("\tprefixIn:{0}\n", row["prefixIn"] is DBNull ? "" : row["prefixIn"]);
									// A stored 1 prints true, any other value prints false, and a
									// null column prints not set.
									sql.AppendFormat("\tuseRedirectionId:{0}\n", row["useRedirectionId"] is DBNull ? "not set" : Convert.ToInt32(row["useRedirectionId"]) == 1 ? "true" : "false");
									sql.AppendFormat("\tredirectionPattern:{0}\n", row["redirectionPattern"] is DBNull ? "" : row["redirectionPattern"]);
									sql.AppendFormat("\tglobalExtension:{0}\n", row["globalExtension"] is DBNull ? "" : row["globalExtension"]);
									sql.Append($"\textended:\n");
									
									// extended holds key-value pairs that
									// TryGetDictionaryFromString parses. Each pair is printed on
									// its own line, and a value that does not parse prints nothing
									// under the extended label.
									if (!(row["extended"] is DBNull)
										&& !string.IsNullOrEmpty((string)row["extended"])
										&& ((string)row["extended"]).TryGetDictionaryFromString(out Dictionary<string, string> keyValues))
									{
										foreach (KeyValuePair<string, string> keyValue in keyValues)
										{
											sql.AppendFormat("\t\t{0}={1}\n", keyValue.Key, keyValue.Value);
										}
									}

									sql.AppendLine();
								}
								break;
						}

						result = sql.ToString();
					}
				}

				Context.Stream.Write(result);
			}
		}

		/// <summary>
		/// Background execution only writes a debug line and does nothing else.
		/// </summary>
		public void ExecuteBackground(ApiBackgroundContext a_context)
		{
			CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Not implemented");
		}

		/// <summary>
		/// Doubles single quotes so that a value can be placed inside a quoted SQL literal.
		/// </summary>
		/// <param name="a_value">the value to escape</param>
		/// <returns>the escaped value, null stays null</returns>
		private static string EscapeSqlValue(string a_value)
		{
			// Every single quote is doubled, so a'b becomes a''b, which SQLite reads back as a'b
			// inside a quoted literal. Numbers, enum values and the hex-encoded texts are
			// formatted into the statements without this method.
			return a_value?.Replace("'", "''");
		}
	}
}
