/*
 * Records SMTP traffic seen by the mail transport in a SQL Server database. When a message is
 * submitted it may insert a summary row into SMTPLog, counting messages against a daily quota
 * unless the license is full. On server responses the command keyword drives the work: HELO/EHLO
 * inserts the message row and remembers the sending server IP, RCPT adds a deliverydetails row,
 * _EOD updates those rows, and QUIT forgets the session. A static session dictionary carries the
 * IP between these responses. Connection string, license type and header saving are read lazily
 * from a config file and cached in static fields until a file watcher blanks the cached string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Configuration;
using Microsoft.Exchange.Transport.EventInterop;
using Microsoft.Exchange.Transport.EventWrappers;
using System.Data.SqlClient;

using DBConfigMgr;

namespace ManagedSinks
{
	/// <summary>
	/// This object is a DLL that can be loaded into IIS, or Exchange Transport, to log some information.
	/// </summary>
	[ComVisible(true), GuidAttribute("97982927-DD76-4255-9BA7-5A803D8999E4")]
	public class MessageReceiver : IEventIsCacheable, IMailTransportSubmission, ISmtpServerResponseSink
	{
		/// <summary>
		/// Shared by every instance: maps a transport session object to the sending server IP found
		/// at HELO/EHLO, so the RCPT and _EOD responses of that session can store and match the
		/// same IP.
		/// </summary>
		private static SessionDictionary sessionDict = new SessionDictionary();
		/// <summary>
		/// Created once per process by the first constructor call; later instances see it as
		/// non-null and skip the setup.
		/// </summary>
		private static FileSystemWatcher watcher = null;
		/// <summary>
		/// Set from the config file in MakeDBConnection; when false, submissions are counted
		/// against EvalDailyQuota.
		/// </summary>
		private static bool HasFullLicense = false;
		/// <summary>
		/// Count of saved submissions; compared with EvalDailyQuota in both sinks.
		/// </summary>
		private static MessageCounter counter = null;
		private static short EvalDailyQuota = 100;		// Max of messages per day for free trial version
		/// <summary>
		/// Loaded from the config option storeHeaders; when true, InsertNewMessageInfo stores the
		/// header block of each message.
		/// </summary>
		private static bool SaveHeaders = false;

		/// <summary>
		/// Per-instance config reader, created on the first connection that finds no cached
		/// connection string.
		/// </summary>
		private DBConfigMgr.ConfigMgr mgr;
		/// <summary>
		/// Static cache of the connection string; an empty or null value makes the next
		/// MakeDBConnection reload the config and refresh the license and header flags.
		/// </summary>
		private static string dbConnectionString;
		
		public MessageReceiver()
		{
			// Each entry point makes sure the event log source exists before writing to it,
			// because WriteEntry needs a registered source.
			if (! EventLog.SourceExists("smtpanalyzer"))
			{
				EventLog.CreateEventSource("smtpanalyzer", "Application");
			}
			if (watcher == null)
			{
				watcher = new FileSystemWatcher();
				string installFolder = "";
				try
				{
					// Reads the install folder from the registry; a missing value makes ToString
					// throw, which is logged and ends the constructor early, before the counter is
					// created.
					installFolder = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Norreto Enterprises\\SMTP Analyzer", "Installation Folder", null).ToString();
				}
				catch (System.Exception e)
				{
					EventLog.WriteEntry("smtpanalyzer", "Error occurred determining installation folder: " + e.Message, EventLogEntryType.FailureAudit);
					return;
				}
				// Watches only LastWrite changes to Config.xml in that folder, so an edit to the
				// config raises OnConfigChanged.
				watcher.Path = installFolder;
				watcher.NotifyFilter = NotifyFilters.LastWrite;
				watcher.Filter = "Config.xml";
				
				// Add event handlers.
				watcher.Changed += new FileSystemEventHandler(OnConfigChanged);
				// Begin watching.
				watcher.EnableRaisingEvents = true;
			}
			// Only the first successful construction creates the counter, starting from today's
			// date.
			if (counter == null)
			{
				counter = new MessageCounter(System.DateTime.Today);
			}
		}

		/// <summary>
		/// Handles config file edits. The handler is bound to the instance that created the
		/// watcher, so only that instance's mgr is cleared, but the blank static connection string
		/// makes whichever instance connects next reload the config, which also resets
		/// HasFullLicense and SaveHeaders from the file.
		/// </summary>
		private void OnConfigChanged(object source, FileSystemEventArgs e)
		{
			dbConnectionString = "";
			mgr = null;
			HasFullLicense = true;
			if (! EventLog.SourceExists("smtpanalyzer"))
			{
				EventLog.CreateEventSource("smtpanalyzer", "Application");
			}
			EventLog.WriteEntry("smtpanalyzer", "Config file changed.  Connection string blanked out.");
		}

		/// <summary>
		/// Called for each SMTP server response. The command keyword picks the step: QUIT without a
		/// message drops the session from sessionDict; HELO/EHLO inserts the message and records
		/// the sending IP; RCPT inserts one delivery row; _EOD finalizes the delivery rows. Errors
		/// are logged and not rethrown, and the finally block closes the connection and releases
		/// the COM message and context.
		/// </summary>
		void ISmtpServerResponseSink.OnSmtpServerResponse(object server, object session, Microsoft.Exchange.Transport.EventInterop.MailMsg message, ISmtpServerResponseContext context)
		{
			if (! EventLog.SourceExists("smtpanalyzer"))
			{
				EventLog.CreateEventSource("smtpanalyzer", "Application");
			}
			SqlConnection conn = null;

			try
			{
				// The wrapper is built before the COM context is released in finally, and all
				// reads of command, status and response go through it.
				SmtpServerResponseContext ctx = new SmtpServerResponseContext(context);
				Message msg;
				if (message == null)
				{
					// A response without a message only matters for QUIT, where the session's IP
					// mapping is removed so the dictionary does not keep ended sessions.
					if (ctx.CommandKeyword.ToUpper() == "QUIT")
					{
						if (session == null)
						{
							EventLog.WriteEntry("smtpanalyzer", "session is null");
						}
						else
						{
							sessionDict.Remove(session);
						}
					}
				}
				else
				{
					
					msg = new Message(message);

					// The full raw content is read first because the date, the first Received
					// token and the recipient fallback logic all parse it.
					string content = GetContentFromMessage(msg);

					string notused = ctx.Response;

					// One connection is opened per response and closed in the finally block; the
					// command created here is handed to the update helpers.
					conn = MakeDBConnection();
					SqlCommand cmd = conn.CreateCommand();
					cmd.CommandType = CommandType.Text;
					string ip = null;
					// The message date becomes part of the delivery row key, so RCPT and _EOD must
					// derive the same value from the same content for the final update to find the
					// rows.
					DateTime msgDate = GetDateFromEmail(content);
					switch(ctx.CommandKeyword.ToUpper())
					{
							
						case "HELO":
						case "EHLO":
							string firsttoken = null;
							// Takes the text up to and including the first semicolon. With no
							// semicolon IndexOf gives -1, the substring is empty, and the message
							// is inserted.
							firsttoken = content.Substring(0, content.IndexOf(";") + 1);
							// Content whose first token names the Microsoft SMTPSVC receiver is
							// not inserted here.
							if (! firsttoken.Contains("with Microsoft SMTPSVC"))
							{
								try
								{
									InsertNewMessageInfo(msg);
								}
								catch (System.Exception insertex)
								{
									EventLog.WriteEntry("smtpanalyzer", "error inserting MAPI message: " + insertex.Message, EventLogEntryType.Error);
								}
							}
							/*Get the ip address for the session and put it in a hashtable,
							* so that the recipient and end-of-data responses of this session can match it up*/
							Microsoft.Exchange.Transport.EventWrappers.MailMsgPropertyBag propBag = new MailMsgPropertyBag(session);
							// The IP is looked up first from one session property, then, if that
							// is empty or throws, from a second property; if both fail, null is
							// stored and later written as DBNull.
							try
							{
								ip = propBag.Server_CATSchema;
							}
							catch (System.Exception)
							{
							}
							if (ip == "" || ip == null)	// try from Exchange
							{
								try
								{
									ip = propBag.GetStringA(6);
								}
								catch (System.Exception)
								{
									ip = null;
								}
							}
							try
							{
								// A failure to add the session is logged with the message ID and
								// otherwise ignored; later lookups for that session then fall back
								// as UpdateDeliveryStatus and FinalizeDeliveryStatus allow.
								sessionDict.Add(session, ip);
							}
							catch (System.Exception ex1)
							{
								EventLog.WriteEntry("smtpanalyzer", string.Format("Error adding session to dict: {0}.  Message ID= {1}."
									, ex1.Message, msg.Rfc822MsgId));
							}
							break;
						case "RCPT":
							try
							{
								UpdateDeliveryStatus(cmd, msg.Rfc822MsgId, msgDate, ctx, session, content);
							}
							catch (SqlException exx)
							{
								// 547 is rethrown by UpdateDeliveryStatus when the message row is
								// missing. The code inserts the message, then retries with a new
								// command, because the old command already holds the named
								// parameters and adding them again would fail.
								// InsertNewMessageInfo ignores a 2627 error, so a second insert of
								// an existing row does not stop the retry.
								if (exx.Number == 547)	// foreign key issue --> insert failed on HELO, so more desperate measures here
								{
									try
									{
										InsertNewMessageInfo(msg);
										cmd = conn.CreateCommand();
										cmd.CommandType = CommandType.Text;
										UpdateDeliveryStatus(cmd, msg.Rfc822MsgId, msgDate, ctx, session, content);
									}
									catch (System.Exception reInsertEx)
									{
										EventLog.WriteEntry("smtpresponsesink", string.Format("Attempted to re-insert and re-update for messageID {0}.  Unsuccessful.  Message not saved to db.", msg.Rfc822MsgId), EventLogEntryType.FailureAudit);
									}
								}
							}
							break;
						case "_EOD":   // _EOD response
							// Runs only for the end-of-data response; it updates rows created by
							// RCPT rather than inserting new ones.
							FinalizeDeliveryStatus(cmd, msg.Rfc822MsgId, msgDate, ctx, session);
							break;
					}
				}
			}
			catch (System.Exception ex)
			{
				EventLog.WriteEntry("smtpanalyzer", "Error in server response sink: " + ex.Message, EventLogEntryType.Error);
			}
			finally
			{
				if (conn != null)
				{
					// Closes the connection even when a step threw, since each response opens its
					// own.
					conn.Close();
					conn = null;
				}

				// release the COM objects
				if (message != null)
				{
					// The COM message and context are released here, so nothing may use them after
					// this method returns.
					Marshal.ReleaseComObject(message);
				}
				if (context != null)
				{
					Marshal.ReleaseComObject(context);
				}
				
			}
		}




		/// <summary>
		/// Executes cmd (an insert command) against the deliverydetails table with the given message information
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="messageID"></param>
		/// <param name="messagetime"></param>
		/// <param name="context"></param>
		/// <param name="session"></param>
		/// <param name="content"></param>
		private void UpdateDeliveryStatus(SqlCommand cmd, string messageID, DateTime messagetime, SmtpServerResponseContext context, object session, string content)
		{
			try
			{
				
				cmd.CommandText = "insert into deliverydetails(messageid, messagetime, recipient, deliverystatus, deliverynotes, outgoingserverip) values (@messageid, @messagetime, @address, @status, @notes, @ip)";

				SqlParameter paramMessageID = new SqlParameter("@messageid", SqlDbType.VarChar, 150);
				cmd.Parameters.Add(paramMessageID);
				// Trimmed so the key matches the trimmed messageid that InsertNewMessageInfo
				// stores.
				paramMessageID.Value = messageID.Trim();

				SqlParameter paramMessageTime = new SqlParameter("@messagetime", SqlDbType.DateTime);
				cmd.Parameters.Add(paramMessageTime);
				paramMessageTime.Value = messagetime;

				SqlParameter paramAddress = new SqlParameter("@address", SqlDbType.VarChar, 50);
				cmd.Parameters.Add(paramAddress);
				// The recipient comes from the raw RCPT command text, not from the message's
				// recipient list.
				paramAddress.Value = GetEmailAddressFromRCPTTO(context.Command);

				SqlParameter paramStatus = new SqlParameter("@status", SqlDbType.VarChar, 50);
				cmd.Parameters.Add(paramStatus);

				SqlParameter paramNotes = new SqlParameter("@notes", SqlDbType.VarChar, 500);
				cmd.Parameters.Add(paramNotes);

				SqlParameter paramOutgoingIP = new SqlParameter("@ip", SqlDbType.VarChar, 15);

				string outgoingserverip  = null;
				try
				{
					// A lookup that throws is treated like a missing IP, and null becomes DBNull.
					outgoingserverip = sessionDict.GetIP(session);
				}
				catch (System.Exception)
				{
				}
				if (outgoingserverip == null)
				{
					paramOutgoingIP.Value = System.DBNull.Value;
				}
				else
				{
					paramOutgoingIP.Value = outgoingserverip;
				}
				cmd.Parameters.Add(paramOutgoingIP);


				// For a 250 reply to RCPT the status is "Recipient transmitted successfully", the
				// exact text FinalizeDeliveryStatus later matches to update the row.
				if (context.SmtpStatusCode == 250)	// success to start -- has not yet been completed
				{
					if (context.CommandKeyword.ToUpper() == "_EOD")
					{
						paramStatus.Value = "Transmitted successfully";
					}
					else
					{
						paramStatus.Value = "Recipient transmitted successfully";
					}
					paramNotes.Value = System.DBNull.Value;
				}
				else 
				{ 
					// Status class comes from the first digit of the code: 550 gives "Failed.
					// SMTP Status Code: 550", 451 gives "Delayed", anything else not 250 gives
					// "Unknown".
					string firstchar = context.SmtpStatusCode.ToString().Substring(0,1);
					if (firstchar == "5")
					{
						paramStatus.Value = string.Format("Failed.  SMTP Status Code: {0}", context.SmtpStatusCode.ToString());
					}
					else if (firstchar == "4")
					{
						paramStatus.Value = string.Format("Delayed.  SMTP Status Code: {0}", context.SmtpStatusCode.ToString());				
					}
					else
					{
						paramStatus.Value = string.Format("Unknown.  SMTP Status Code: {0}", context.SmtpStatusCode.ToString());				
					}
					// truncate to 500 chars for storage.

					if (context.Response.Length > 500)
					{
						EventLog.WriteEntry("smtpresponsesink", "in UpdateDeliveryStatus, truncating the response");
						// 497 characters plus "..." makes exactly 500, the size of the notes
						// parameter.
						paramNotes.Value = context.Response.Substring(0, 497) + "...";
					}
					else
					{
						paramNotes.Value = context.Response;
					}
				}
			}
			catch (System.Exception ex)
			{
				EventLog.WriteEntry("smtpresponsesink", "Error in UpdateDeliveryStatus setting up parameters: " + ex.Message, EventLogEntryType.Error);
				throw ex;
			}
			try
			{
				cmd.ExecuteNonQuery();
			}
			catch (SqlException ex)
			{
				if (ex.Number == 547)  // foreign key issue with address
				{

					// The rethrow that triggers the caller's re-insert only happens inside the
					// quota or with a full license; past the quota the 547 is dropped and no row
					// is written.
					if ((HasFullLicense) || (counter.GetCount() <= EvalDailyQuota))
					{
						if (content.Length > 27000)
						{
							content.Substring(0, 27000);
						}
						throw ex;	// so that msg gets re-inserted by the caller - MessageID not found 
					}
				}
				else
				{					
					EventLog.WriteEntry("smtpresponsesink", "UpdateDeliveryStatus, error #, error =" + ex.Number + "," + ex.Message, EventLogEntryType.Error);
				}
			}
			catch (System.Exception ex)
			{
				EventLog.WriteEntry("smtpresponsesink", "UpdateDeliveryStatus, error =" + ex.Message, EventLogEntryType.Error);
			}
			
		}

		/// <summary>
		/// Updates the delivery rows that RCPT wrote for this message, setting the final status and
		/// notes from the end-of-data response. Only rows still in the "Recipient transmitted
		/// successfully" state, with the same message ID, message time and outgoing IP, are
		/// changed. Setup errors, including a throwing session lookup, are logged and rethrown;
		/// execution errors are only logged.
		/// </summary>
		private void FinalizeDeliveryStatus(SqlCommand cmd, string messageID, DateTime messagetime, SmtpServerResponseContext context, object session)
		{
			try
			{
				// The IP test uses "is null" on both sides because in SQL a comparison with NULL
				// is never true, so sessions with no known IP would otherwise match no rows.
				cmd.CommandText = "update deliverydetails set deliverystatus = @status, deliverynotes = @notes where messageid=@messageid and messagetime = @arrival and (outgoingserverip = @ip or (outgoingserverip is null and @ip is null)) and deliverystatus = 'Recipient transmitted successfully'";


				SqlParameter paramMessageID = new SqlParameter("@messageid", SqlDbType.VarChar, 150);
				cmd.Parameters.Add(paramMessageID);
				paramMessageID.Value = messageID.Trim();

				SqlParameter paramMessageTime = new SqlParameter("@arrival", SqlDbType.DateTime);
				cmd.Parameters.Add(paramMessageTime);
				paramMessageTime.Value = messagetime;

				SqlParameter paramStatus = new SqlParameter("@status", SqlDbType.VarChar, 50);
				cmd.Parameters.Add(paramStatus);

				SqlParameter paramNotes = new SqlParameter("@notes", SqlDbType.VarChar, 500);
				cmd.Parameters.Add(paramNotes);

				// Same status wording as UpdateDeliveryStatus so both steps write consistent text:
				// 250 becomes success with null notes, other codes are classed by their first
				// digit.
				if (context.SmtpStatusCode == 250)	// success
				{
					paramStatus.Value = "Transmitted successfully";
					paramNotes.Value = System.DBNull.Value;

				}
				else 
				{ 
					string firstchar = context.SmtpStatusCode.ToString().Substring(0,1);
					if (firstchar == "5")
					{
						paramStatus.Value = string.Format("Failed.  SMTP Status Code: {0}", context.SmtpStatusCode.ToString());
					}
					else if (firstchar == "4")
					{
						paramStatus.Value = string.Format("Delayed.  SMTP Status Code: {0}", context.SmtpStatusCode.ToString());				
					}
					else
					{
						paramStatus.Value = string.Format("Unknown.  SMTP Status Code: {0}", context.SmtpStatusCode.ToString());				
					}
					// truncate to 500 chars for storage.
					if (context.Response.Length > 500)
					{
						EventLog.WriteEntry("smtpresponsesink", "in FinalizeDeliveryStatus, truncating the response");
						// Truncated to 497 characters plus "..." to fit the 500 character notes
						// parameter.
						paramNotes.Value = context.Response.Substring(0, 497) + "...";
					}
					else
					{
						paramNotes.Value = context.Response;
					}
				}
				SqlParameter paramOutgoingIP = new SqlParameter("@ip", SqlDbType.VarChar, 15);
				cmd.Parameters.Add(paramOutgoingIP);

				// Unlike UpdateDeliveryStatus, this lookup is not wrapped, so an exception here
				// goes to the setup catch and is rethrown to the response sink.
				string ip = sessionDict.GetIP(session);
				if (ip == null)
				{
					paramOutgoingIP.Value = System.DBNull.Value;
				}
				else
				{
					paramOutgoingIP.Value = ip;
				}
			}
			catch (System.Exception ex)
			{
				EventLog.WriteEntry("smtpresponsesink", "Error in FinalizeDeliveryStatus setting up parameters: " + ex.Message, EventLogEntryType.Error);
				throw ex;
			}
			
			try
			{
				cmd.ExecuteNonQuery();
			}
			catch (System.Exception ex)
			{
				EventLog.WriteEntry("smtpresponsesink", "FinalizeDeliveryStatus, error = " + ex.Message, EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Called when a message is submitted to the transport. Without a full license and once the
		/// count is past EvalDailyQuota, it releases the COM objects, keeps counting and returns
		/// without saving. Otherwise it probes the message class to decide whether to insert a row
		/// into SMTPLog, and counts each insert that succeeds. The finally block releases the COM
		/// objects.
		/// </summary>
		void IMailTransportSubmission.OnMessageSubmission(Microsoft.Exchange.Transport.EventInterop.MailMsg message, IMailTransportNotify notify, IntPtr context)
		{
			try
			{
				if (! EventLog.SourceExists("smtpanalyzer"))
				{
					EventLog.CreateEventSource("smtpanalyzer", "Application");
				}
				if ( (!HasFullLicense) && (counter.GetCount() > EvalDailyQuota))
				{
					try
					{
						if (message != null)
						{
							Marshal.ReleaseComObject(message);
						}
						if (notify != null)
						{
							Marshal.ReleaseComObject(notify);							
						}
					}
					catch (System.Exception)
					{
					}
					// The warning is written only when the count equals 101, so it appears once as
					// the count passes the quota rather than for every later message.
					if (counter.GetCount() == EvalDailyQuota + 1)
					{
						EventLog.WriteEntry("smtpanalyzer", "You have exceeded the 100 messages per day that the evaluation license of SMTP Analyzer allows.  To purchase SMTP Analyzer, visit http://www.mail-log-tool.example .", EventLogEntryType.Warning);
					}
					counter.Increment(System.DateTime.Today);
					return;
				}
				Message msg = new Message(message);
				
				
				MessageStatus status = msg.MessageStatus;

				bool OKtoSave;
				try
				{
					// Reading MsgClass is used as a probe: success sets OKtoSave to true, and a
					// throw sets it to false unless the envelope sender is "<>".
					object notused = msg.MsgClass;
					OKtoSave = true;
					
				}
				catch (System.Exception) // must be a bounce...
				{
					OKtoSave = false;
					if (msg.SenderAddressSMTP == "<>")
					{
						OKtoSave = true;
					}
				}
				// The insert runs only when OKtoSave is false, that is when reading MsgClass threw
				// and the sender is not "<>".
				if (!OKtoSave)
				{
					try
					{
						InsertNewMessageInfo(msg);
						// The counter rises only after a successful insert, so a failed insert
						// does not use up the daily quota.
						counter.Increment(System.DateTime.Today);
					}
					catch (System.Exception insertex)
					{
						EventLog.WriteEntry("smtpanalyzer", "Error inserting new message: " + insertex.Message, EventLogEntryType.Error);
					}
				}
			}
			catch (System.Exception ex)
			{
				EventLog.WriteEntry("smtpanalyzer", ex.Message, EventLogEntryType.Error);
			}
			finally
			{
				try
				{
					if (message != null)
					{
						Marshal.ReleaseComObject(message);
					}
					if (notify != null)
					{
						Marshal.ReleaseComObject(notify);							
					}
				}
				catch (System.Exception ex)
				{
					EventLog.WriteEntry("smtpanalyzer", ex.Message, EventLogEntryType.Error);
				}
			}

		}
		

		/// <summary>
		/// Copies the message body into the stream in 1024-byte reads. A read shorter than 1024
		/// bytes or an EndOfStreamException ends the loop, so 2500 bytes take reads of 1024, 1024
		/// and 452. The stream is rewound so a reader can start at the beginning.
		/// </summary>
		private void CopyContentToStream(Message msg, Stream stream)
		{
			uint dataOffset = 0;
			byte[] dataBuffer;
			do
			{
				try
				{
					dataBuffer = msg.ReadContent(dataOffset, 1024);
				}
				catch (EndOfStreamException)
				{
					break;
				}

				if (dataBuffer.Length > 0)
				{
					stream.Write(dataBuffer, 0, dataBuffer.Length);
				}
							
				// The offset advances by the bytes actually read, so the next read continues where
				// this one ended.
				dataOffset += (uint)dataBuffer.Length;
			} while (dataBuffer.Length == 1024);

			stream.Position = 0;
		}

		/// <summary>
		/// Returns the whole message as one string, decoded by a StreamReader with its default
		/// encoding and byte-order-mark detection. Errors are logged and rethrown, and the reader
		/// and stream are closed either way.
		/// </summary>
		private string GetContentFromMessage(Message msg)
		{
			Stream fileStream = null;
			StreamReader fileReader = null;
			try
			{
				fileStream = new MemoryStream();
				CopyContentToStream(msg, fileStream);
				fileReader = new StreamReader(fileStream);
				string msgcontent = fileReader.ReadToEnd();
				return msgcontent;
			}
			catch (System.Exception ex)
			{
				EventLog.WriteEntry("smtpanalyzer", "Error in GetContentFromMessage: " + ex.Message, EventLogEntryType.Error);
				throw ex;
			}
			finally
			{
				if (fileReader != null)
				{
					fileReader.Close();
				}
				if (fileStream != null)
				{
					fileStream.Close();
				}
			}
		}

		/// <summary>
		/// Finds the first "Date: ", "Date:\t" or "date: " header and parses the rest of its line.
		/// When the last five characters contain three letters in a row, such as "(ABC)", the last
		/// six characters are dropped before parsing. If no header is found, the line has no
		/// newline, or parsing fails, it returns the current local time with seconds removed.
		/// </summary>
		private DateTime GetDateFromEmail(string content)
		{
			try
			{
				string msgDateString = "";
				DateTime msgTime;
				int startMsgDate = content.IndexOf("Date: ");
				if (startMsgDate == -1)
				{
					startMsgDate = content.IndexOf("Date:\t");		// may be "Date:\t" in exchange
				}
				if (startMsgDate == -1)
				{
					startMsgDate = content.IndexOf("date: ");
				}
				if (startMsgDate > -1)
				{
					int msgDateEOL = content.IndexOf("\n", startMsgDate);
					// Skips the six characters of the header name and separator and stops before
					// the newline, so a trailing carriage return stays in the string.
					msgDateString = content.Substring(startMsgDate+6, msgDateEOL-startMsgDate-6);
					string lastpdtfield = msgDateString.Substring(msgDateString.Length - 5);
					Regex r = new Regex("([A-Z][A-Z][A-Z])", RegexOptions.IgnoreCase);
					if (r.Match(lastpdtfield).Success)
					{
						msgDateString = msgDateString.Substring(0, msgDateString.Length - 6);	// truncate off the TZ since it mucks up time math
					}
					try
					{
						// Convert.ToDateTime parses with the current culture, so the result can
						// depend on the server's regional settings.
						msgTime = Convert.ToDateTime(msgDateString);
					}
						catch (System.Exception exUnableToConvert)
					{
						throw new ApplicationException(string.Format("Unable to convert {0} to a date.  Full content = {1}.  Exception: {2}", msgDateString, content, exUnableToConvert.Message));
					}
					
					return msgTime;
				}
				else
				{
					EventLog.WriteEntry("smtpanalyzer", string.Format("Unable to find the message date from the following content: {0}.  Using current time as a proxy.", content), EventLogEntryType.Warning);
					// The fallback uses the long date and short time strings, so it keeps hours
					// and minutes but drops seconds.
					msgDateString = string.Format("{0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToShortTimeString());
					return Convert.ToDateTime(msgDateString);

				}
			}
			catch (ApplicationException)
			{
				string msgDateString = string.Format("{0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToShortTimeString());
				return Convert.ToDateTime(msgDateString);
			}
			catch (Exception)
			{
				string msgDateString = string.Format("{0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToShortTimeString());
				return Convert.ToDateTime(msgDateString);
			}

			

		}


		/// <summary>
		/// Returns the text between the first "[" and "]" of the first semicolon-separated token
		/// when that token contains "Microsoft SMTPSVC", otherwise an empty string. For the sample
		/// line above that is 192.168.1.101.
		/// </summary>
		private string ExtractServerIP(string content)
		{
			try
			{
				string outgoingIP;

				//"Received: from xxxx (xxxx [192.168.1.101]) by xxxx.com (Microsoft SMTPSVC) with TCP/IP id 326394C1 for xxx@xxx.com; Thu, 5 May 2005 14:41:21 -0600"
				string delims = ";";
				string[] tokens = content.Split(delims.ToCharArray());
				string firsttoken = tokens[0];
				if (firsttoken.Contains("Microsoft SMTPSVC"))
				{			
					
					int start = firsttoken.IndexOf("[");
					if (start > -1)
					{
						int end = firsttoken.IndexOf("]");
						// Indexes found in the first token are valid in content as well, because
						// that token is a prefix of content.
						outgoingIP = content.Substring(start+1, end - start -1);
					}
					else
					{
						outgoingIP = "";
					}
				}
				else
				{
					outgoingIP = "";
				}
				return outgoingIP;
			}
			catch (Exception ex)
			{
				throw ex;
			}

		}

		/// <summary>
		/// Finds the last "Message-ID: &lt;" in the content and returns the text from "&lt;"
		/// through "&gt;" inclusive, so "Message-ID: &lt;abc@host&gt;" gives "&lt;abc@host&gt;".
		/// Returns an empty string, with a warning, when either marker is missing.
		/// </summary>
		private string GetInnermostMessageIDFromEmail(string content)
		{
			string messageID;
			//find the last (innermost) enclosed Message-ID (in case the original sender used js to encode his email in Base64
			int startIndex = content.LastIndexOf("Message-ID: <");
			if (startIndex == -1)
			{
				EventLog.WriteEntry("smtpanalyzer", "couldn't find message id", EventLogEntryType.Warning);
				return "";
			}
			else
			{
				int endIndex = content.IndexOf(">", startIndex+1);
				if (endIndex == -1)
				{
					EventLog.WriteEntry("smtpanalyzer", "unable to find ending tag for msgid", EventLogEntryType.Warning);
					return "";
				}
				else
				{
					// The offset 12 lands on "<"; the length endIndex - startIndex - 11 runs
					// through the ">" at endIndex.
					messageID = content.Substring(startIndex+12,endIndex-startIndex-11);				
				}
			}
			return messageID;
		}

		/// <summary>
		/// Inserts one SMTPLog row describing the message. Sender, message ID, subject, size and
		/// recipients come from message properties, and the date, incoming IP and optional headers
		/// come from the raw content. A SqlException numbered 2627 is ignored silently, other
		/// database errors are logged, and errors while reading content or extracting the IP are
		/// thrown to the caller.
		/// </summary>
		private void InsertNewMessageInfo(Message msg)
		{
			SqlParameter paramMessageTime;
			SqlParameter paramMessageID;
			SqlParameter paramSender;
			SqlParameter paramRecipients;
			SqlParameter paramSubject;
			SqlParameter paramSize;
			SqlParameter paramIP;
			SqlParameter paramArrivalTime;
			SqlParameter paramHeaders;

			string sender = null;
			string recipients = null;
			string subject = null;
			string messageID = null;
			UInt32 size = 0;
			// Placeholder value; it is replaced by the parsed message date before the insert.
			DateTime messageTime = Convert.ToDateTime("1/1/1900");
			DateTime arrivalTime = DateTime.Now;
			string dbip;
			string headers = null;

			string msgcontent = GetContentFromMessage(msg);
			dbip  = ExtractServerIP(msgcontent);

			// Sender fallback order: trimmed envelope sender, then the From address property, then
			// the text between "From: <" and the next ">" in the content.
			if (msg.SenderAddressSMTP != null) 
			{
				sender = msg.SenderAddressSMTP.Trim();
				if (sender == null || sender == "")
				{
					sender = msg.Rfc822FromAddress;
					if (sender == null || sender == "")
					{
						if (msgcontent.Contains("From: <") == true)
						{
							int sendersofar = -1;
							int emailaddressstartpos = -1;
							int emailaddressendpos = -1;
							sendersofar = msgcontent.IndexOf("From: <");
							emailaddressstartpos = sendersofar + 7;
							emailaddressendpos = msgcontent.IndexOf(">", emailaddressstartpos);
							sender = msgcontent.Substring(emailaddressstartpos, emailaddressendpos - emailaddressstartpos);
						}
					}
				}
			}
			if (msg.Rfc822MsgId != null)
			{ messageID = msg.Rfc822MsgId.Trim(); }

			if (msg.Rfc822MsgSubject != null) { subject = msg.Rfc822MsgSubject.Trim(); }
			size = msg.SizeHint;
			Message.RecipCollection recips = msg.Recips;
			if (recips != null)
			{
				foreach (Recip r in recips)
				{
					if (recipients == null)
					{
						recipients = r.SMTPAddress;
					}
					else
					{
						// Recipients are joined with ", ", so two recipients give "a@x, b@y"; no
						// recipients leaves the value null, which is stored as DBNull.
						recipients = string.Format("{0}, {1}", recipients, r.SMTPAddress);
					}
				}
			}

			MessageStatus msgStatus = msg.MessageStatus;
			SqlConnection conn = null;
			try
			{
				conn = MakeDBConnection();
				SqlCommand cmd = conn.CreateCommand();
				cmd.CommandType = CommandType.Text;

				cmd.CommandText = "insert into SMTPLog(messagetime, messageid, fromaddr, toaddr, subject, approxsizebytes, incomingserverip, arrivaltime, headers) values (@messageTime, @messageID, @sender, @recipient, @subject, @size, @ip, @arrivaltime, @headers)";
				paramMessageTime = new SqlParameter("@messageTime", SqlDbType.DateTime);
				cmd.Parameters.Add(paramMessageTime);
				paramMessageID = new SqlParameter("@messageID", SqlDbType.VarChar, 150);
				cmd.Parameters.Add(paramMessageID);
				paramSender = new SqlParameter("@sender", SqlDbType.VarChar, 200);
				cmd.Parameters.Add(paramSender);
				paramRecipients = new SqlParameter("@recipient", SqlDbType.VarChar, 200);
				cmd.Parameters.Add(paramRecipients);
				paramSubject = new SqlParameter("@subject", SqlDbType.VarChar, 200);
				cmd.Parameters.Add(paramSubject);
				paramSize = new SqlParameter("@size", SqlDbType.Int);
				cmd.Parameters.Add(paramSize);
				paramIP = new SqlParameter("@ip", SqlDbType.VarChar, 15);
				cmd.Parameters.Add(paramIP);
				paramArrivalTime = new SqlParameter("@arrivaltime", SqlDbType.DateTime);
				cmd.Parameters.Add(paramArrivalTime);
				paramHeaders = new SqlParameter("@headers", SqlDbType.Text);
				cmd.Parameters.Add(paramHeaders);


				paramMessageID.Value = messageID;
				if (sender == null)
				{
					paramSender.Value = System.DBNull.Value;
				}
				else
				{
					paramSender.Value = sender;
				}
				if (recipients == null)
				{
					paramRecipients.Value = System.DBNull.Value;
				}
				else
				{
					paramRecipients.Value = recipients;
				}
				if (subject == null)
				{
					paramSubject.Value = System.DBNull.Value;
				}
				else
				{
					paramSubject.Value = subject;
				}
				// SizeHint is stored in an Int parameter.
				paramSize.Value = size;
				try
				{
					messageTime = GetDateFromEmail(msgcontent);
				}
				catch (System.Exception exxx)
				{
					EventLog.WriteEntry("smtpanalyzer", string.Format("In InsertNewMessageInfo, error extracting date from email with Message-ID {0}.  Using current time instead.  Error: {1}.", msg.Rfc822MsgId, exxx.Message));
					string msgDateString = string.Format("{0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToShortTimeString());
					messageTime = Convert.ToDateTime(msgDateString);
				}
				if (SaveHeaders)
				{
					headers = GetHeadersFromContent(msgcontent);
				}
				else
				{
					headers = null;
				}

				paramMessageTime.Value = messageTime;
				paramIP.Value = dbip;
				paramArrivalTime.Value = arrivalTime;
				if (headers == null)
				{
					paramHeaders.Value = System.DBNull.Value;
				}
				else
				{
					paramHeaders.Value = headers;
				}

				cmd.ExecuteNonQuery();
			}
			catch (SqlException exSql)
			{
				if (exSql.Number != 2627)
				{
					EventLog.WriteEntry("smtpanalyzer", string.Format("Error #{0} with db for message id {1}:  {2}", exSql.Number, messageID, exSql.Message), EventLogEntryType.Error);
				}
			}
			catch (Exception ex)
			{
				EventLog.WriteEntry("smtpanalyzer", "Error inserting new message:  " + ex.Message, EventLogEntryType.Error);
			}
			finally
			{
				// Closes the connection whether the insert succeeded or not.
				TakeDownDbStuff(conn);
			}
		}

		/// <summary>
		/// Returns the header lines, each prefixed with a newline. Splitting on both "\r" and "\n"
		/// turns each CRLF into an empty element, so the loop stops at two empty elements in a row,
		/// which a blank line in CRLF text produces.
		/// </summary>
		private string GetHeadersFromContent(string content)
		{
			char[] delims = "\r\n".ToCharArray();
			string[] lines;
			lines = content.Split(delims);
			string returnString = "";
			string theline;
			bool foundNull = false;
			for (int i=0;i<lines.GetUpperBound(0);i++)
			{
				theline = lines[i];
				if (theline.Length == 0)
				{
					if (foundNull)
					{
						break;
					}
					else
					{
						foundNull = true;
					}
				}
				else
				{				
					returnString = returnString + System.Environment.NewLine + theline;
					foundNull = false;
				}
			}
			return returnString;
		}

		/// <summary>
		/// Pulls the address out of a raw RCPT command. After normalizing "rcpt to: &lt;" to "RCPT
		/// TO:&lt;", it drops the first nine characters and the last three, so "RCPT
		/// TO:&lt;a@b&gt;\r\n" gives "a@b". Text shorter than nine characters only logs a warning
		/// and returns an empty string; a command that does not start with "RCPT TO:&lt;" after
		/// normalizing throws.
		/// </summary>
		private string GetEmailAddressFromRCPTTO(string rcptto)
		{
			string retval = "";
			if (rcptto.Length < 9)
			{
				EventLog.WriteEntry("smtpanalyzer", "In GetEmailAddressFromRCPTTO, trying to get address from: " + rcptto, EventLogEntryType.Warning);
			}
			else
			{


				// SMTP commands are case-insensitive, and some clients put a space before the address.
				if (rcptto.Substring(0,8).ToUpper() == "RCPT TO:")
				{
					rcptto = "RCPT TO:" + rcptto.Substring(8).TrimStart(' ');
				}

				if (rcptto.Substring(0,9) != "RCPT TO:<")
				{
					throw new System.InvalidOperationException("GetEmailAddressFromRCPTTO should only be used for 'RCPT TO:' commands.");
				}

				retval = rcptto.Substring(9, rcptto.Length - 12);
			}
			return retval;
		}

		/// <summary>
		/// Formats the current time as hour:minute:second:millisecond with no zero padding, so
		/// 9:05:03.007 becomes "9:5:3:7".
		/// </summary>
		private string ConstructLongTime()
		{
			string retval = "";
			DateTime d = DateTime.Now;
			retval = string.Format("{0}:{1}:{2}:{3}", d.Hour.ToString(), d.Minute.ToString(), d.Second.ToString(), d.Millisecond.ToString());

			return retval;
		}

		#region IEventIsCacheable Members

		/// <summary>
		/// Returning without throwing is the whole result of this call.
		/// </summary>
		void IEventIsCacheable.IsCacheable()
		{
		}

		#endregion
		#region utility functions

		/// <summary>
		/// Returns an open connection that the caller must close. When no connection string is
		/// cached, it reads the config file from the install folder, caches the string and resets
		/// HasFullLicense and SaveHeaders from it. Config errors are rethrown as they are, and any
		/// other error, including a missing registry value, is wrapped in an ApplicationException.
		/// </summary>
		private SqlConnection MakeDBConnection()
		{
			SqlConnection conn = null;
			
			try
			{
				string connString;
				if (dbConnectionString == null || dbConnectionString == "")
				{
					if (mgr == null)
					{
						string installdir = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Norreto Enterprises\\SMTP Analyzer", "Installation Folder", null).ToString();
						string configpath = Path.Combine(installdir, "Config.xml");
						mgr = new DBConfigMgr.ConfigMgr(configpath);
					}
					connString = mgr.GetConnectionString();
					dbConnectionString = connString;
					// License and header flags are refreshed only on this reload path, so they
					// change only after a config change blanks the cached string or on the first
					// connection.
					if (mgr.GetLicenseConfigurationParameters().licenseType == "full")
					{
						HasFullLicense = true;
					}
					else
					{
						HasFullLicense = false;
					}
					if (mgr.GetApplicationOptionParameters().storeHeaders.ToLower() == "yes")
					{
						SaveHeaders = true;
					}
					else
					{
						SaveHeaders = false;
					}
				}
				else
				{
					connString = dbConnectionString;
				}
				conn = new SqlConnection(connString);
				conn.Open();
			}
			catch (ConfigurationErrorsException cee)
			{
				throw cee;
			}
			catch (Exception ex)
			{
				throw new ApplicationException(string.Format("Error setting up db: {0}", ex.Message));
				
			}
			return conn;
		}

		private void TakeDownDbStuff(SqlConnection conn)
		{
			if (conn != null)
			{
				try
				{
					conn.Close();
				}
				catch (Exception)
				{
					// ignore
				}
				// Clearing the parameter affects only this local copy; the caller's variable still
				// refers to the closed connection.
				conn = null;
			}
		}


		#endregion
	}
}
