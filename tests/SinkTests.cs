using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Exchange.Transport.EventInterop;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

using DBConfigMgr;
using ManagedSinks;
using SqlServerStandIn;

namespace BackEnd.Tests
{
	/// <summary>
	/// The SQL Server stand-in on a new SQLite file with the shipped schema, the config file pointing at it in the
	/// install folder that the registry names, and the event log kept in files there.
	/// </summary>
	public class SinkFixture
	{
		public string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		public int Port;

		public SinkFixture()
		{
			Directory.CreateDirectory(Folder);
			// With MONO_EVENTLOG_TYPE set to local:path, Mono writes event-log entries as files
			// under that path, which EventLogEntries searches.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
			// Port 0 lets the system pick a free port, and Port then reads the one actually bound.
			TdsServer server = new TdsServer(0, Path.Combine(Folder, "maillog.db"));
			Port = server.Port;
			new Thread(server.Run) { IsBackground = true }.Start();
			// The file must exist before the connection below, because that connection's string is
			// read from it.
			WriteConfig("no");
			Registry.SetValue("HKEY_LOCAL_MACHINE\\Software\\Norreto Enterprises\\SMTP Analyzer", "Installation Folder", Folder);
			using (SqlConnection conn = new SqlConnection(new ConfigMgr(Path.Combine(Folder, "Config.xml")).GetConnectionString()))
			{
				conn.Open();
				// The schema is read from the working folder and sent as one SQL batch through
				// SqlClient.
				new SqlCommand(File.ReadAllText("Schema.sql"), conn).ExecuteNonQuery();
			}
		}

		public void WriteConfig(string storeHeaders)
		{
			new ConfigMgr(Path.Combine(Folder, "Config.xml")).Save("127.0.0.1," + Port, "maillog", "sa", "", storeHeaders);
		}

		public int EventLogEntries(string text)
		{
			// This counts the log files whose text contains the string, not the number of times
			// the string appears.
			return Directory.GetFiles(Path.Combine(Folder, "eventlog"), "*.log", SearchOption.AllDirectories).Count(file => File.ReadAllText(file).Contains(text));
		}
	}

	public class WrittenOrderer : ITestCaseOrderer
	{
		public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
		{
			// Method metadata tokens follow the order the methods are declared, so sorting on them
			// runs the tests in source order.
			return testCases.OrderBy(testCase => ((IReflectionMethodInfo)testCase.TestMethod.Method).MethodInfo.MetadataToken);
		}
	}

	/// <summary>
	/// The sink's jobs, called as the SMTP service calls it. Its state is static, so these run in the order they are written.
	/// </summary>
	[TestCaseOrderer("BackEnd.Tests.WrittenOrderer", "Tests")]
	public class SinkTests : IClassFixture<SinkFixture>
	{
		private static string Relayed = "Received: from relay (relay [127.0.0.5]) by mx (Microsoft SMTPSVC) with TCP/IP id 1 for a@x.example; Thu, 5 May 2005 14:41:21 -0600\r\n";
		private SinkFixture fixture;
		private MessageReceiver sink = new MessageReceiver();
		private PropertyBag session = new PropertyBag();

		public SinkTests(SinkFixture fixture)
		{
			this.fixture = fixture;
			session["Server_CATSchema"] = "127.0.0.9";
		}

		private static MailMsg Message(string id, string sender, string firstHeader, params string[] recipients)
		{
			// For id "ehlo@x" this gives the subject "Test ehlo@x" and the Message-ID "<ehlo@x>",
			// which MailMsg copies into its properties.
			string content = string.Format("{0}Date: Thu, 5 May 2005 14:41:20 -0600\r\nSubject: Test {1}\r\nMessage-ID: <{1}>\r\n\r\nBody\r\n", firstHeader, id);
			return new MailMsg(Encoding.ASCII.GetBytes(content), sender, recipients);
		}

		private void Respond(MailMsg message, string keyword, string command, string reply)
		{
			try
			{
				((ISmtpServerResponseSink)sink).OnSmtpServerResponse(null, session, message, new SmtpResponseContext(keyword, command, reply));
			}
			catch (ArgumentException)
			{
				// Mono refuses ReleaseComObject on the stand-in message; the service goes on after a failed call.
			}
		}

		private void Submit(MailMsg message)
		{
			((IMailTransportSubmission)sink).OnMessageSubmission(message, null, IntPtr.Zero);
		}

		private List<string[]> Rows(string sql, string id)
		{
			List<string[]> rows = new List<string[]>();
			using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(fixture.Folder, "maillog.db")))
			{
				conn.Open();
				SqliteCommand cmd = new SqliteCommand(sql, conn);
				// Callers pass the bare id and it is wrapped in angle brackets here; a query that
				// uses no @id ignores the value.
				cmd.Parameters.AddWithValue("@id", "<" + id + ">");
				using (SqliteDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						// NULL columns become null rather than "", so the asserts can tell the two
						// apart.
						rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader[i])).ToArray());
					}
				}
			}
			return rows;
		}

		private List<string[]> Deliveries(string id)
		{
			return Rows("select recipient, deliverystatus, deliverynotes, outgoingserverip from deliverydetails where messageid = @id order by recipient", id);
		}

		[Fact]
		public void EhloInsertsTheMessageUnlessSmtpsvcReceivedIt()
		{
			MailMsg message = Message("ehlo@x", "s@x.example", Relayed, "a@x.example", "b@y.example");
			Respond(message, "EHLO", "EHLO", "");
			string time = new DateTimeOffset(2005, 5, 5, 14, 41, 20, TimeSpan.FromHours(-6)).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
			string[] row = Rows("select cast(messagetime as text), fromaddr, toaddr, subject, approxsizebytes, incomingserverip, headers from SMTPLog where messageid = @id", "ehlo@x").Single();
			// Recipients are joined with ", ", and headers is null because the fixture's config
			// says "no".
			Assert.Equal(new string[] { time, "s@x.example", "a@x.example, b@y.example", "Test ehlo@x", message["SizeHint"].ToString(), "127.0.0.5", null }, row);

			Respond(Message("smtpsvc@x", "s@x.example", "Received: from relay by mx with Microsoft SMTPSVC(6.0.3790.0); Thu, 5 May 2005 14:41:21 -0600\r\n", "a@x.example"), "EHLO", "EHLO", "");
			Assert.Empty(Rows("select * from SMTPLog where messageid = @id", "smtpsvc@x"));
		}
		[Fact]
		public void RcptRecordsStatusAndNotesByReplyClass()
		{
			MailMsg message = Message("rcpt@x", "s@x.example", Relayed, "a@x.example");
			Respond(message, "EHLO", "EHLO", "");
			string longReply = "550 " + new string('x', 600);
			// One reply of each class: 2xx, a long 5xx, 4xx and 3xx.
			string[][] replies = { new string[] { "a@x.example", "250 2.1.5 OK" }, new string[] { "b@x.example", longReply }, new string[] { "c@x.example", "451 4.3.0 Try later" }, new string[] { "d@x.example", "354 Go ahead" } };
			foreach (string[] reply in replies)
			{
				Respond(message, "RCPT", string.Format("RCPT TO:<{0}>\r\n", reply[0]), reply[1]);
			}
			// The 604-character reply is cut to 497 characters plus "...", which makes 500. A 2xx
			// reply stores no notes, and 354 falls under "Unknown".
			Assert.Equal(new string[][] {
				new string[] { "a@x.example", "Recipient transmitted successfully", null, "127.0.0.9" },
				new string[] { "b@x.example", "Failed.  SMTP Status Code: 550", longReply.Substring(0, 497) + "...", "127.0.0.9" },
				new string[] { "c@x.example", "Delayed.  SMTP Status Code: 451", "451 4.3.0 Try later", "127.0.0.9" },
				new string[] { "d@x.example", "Unknown.  SMTP Status Code: 354", "354 Go ahead", "127.0.0.9" } }, Deliveries("rcpt@x"));
		}

		[Fact]
		public void RcptWithoutTheMessageRowInsertsItFirst()
		{
			// A RCPT arrives with no EHLO before it, and the assertions below show the message row
			// is still created.
			Respond(Message("orphan@x", "s@x.example", Relayed, "a@x.example"), "RCPT", "RCPT TO:<a@x.example>\r\n", "250 OK");
			Assert.Single(Rows("select * from SMTPLog where messageid = @id", "orphan@x"));
			Assert.Equal("Recipient transmitted successfully", Deliveries("orphan@x").Single()[1]);
		}

		[Fact]
		public void EndOfDataFinalizesOnlyAcceptedRecipients()
		{
			MailMsg message = Message("eod@x", "s@x.example", Relayed, "a@x.example", "b@x.example");
			Respond(message, "EHLO", "EHLO", "");
			Respond(message, "RCPT", "RCPT TO:<a@x.example>\r\n", "250 OK");
			Respond(message, "RCPT", "RCPT TO:<b@x.example>\r\n", "550 No such user");
			Respond(message, "_EOD", "_EOD", "250 Queued");
			// Rows are ordered by recipient; the 550 recipient keeps its RCPT status after _EOD.
			Assert.Equal(new string[] { "Transmitted successfully", "Failed.  SMTP Status Code: 550" }, Deliveries("eod@x").Select(row => row[1]));

			// A session whose address came from the fallback property, or that has none, is finalized too.
			foreach (string ip in new string[] { "127.0.0.6", null })
			{
				session = new PropertyBag();
				// This session has no Server_CATSchema, which in the stub throws when read, so the
				// address comes from property 6. A null there leaves outgoingserverip null.
				session[6] = ip;
				// Concatenating null gives the id "eod-@x".
				message = Message("eod-" + ip + "@x", "s@x.example", Relayed, "a@x.example");
				Respond(message, "EHLO", "EHLO", "");
				Respond(message, "RCPT", "RCPT TO:<a@x.example>\r\n", "250 OK");
				Respond(message, "_EOD", "_EOD", "250 Queued");
				Assert.Equal(new string[] { "a@x.example", "Transmitted successfully", null, ip }, Deliveries("eod-" + ip + "@x").Single());
			}
		}

		[Fact]
		public void AfterQuitTheSessionAddressIsForgotten()
		{
			MailMsg message = Message("quit@x", "s@x.example", Relayed, "a@x.example");
			Respond(message, "EHLO", "EHLO", "");
			// QUIT carries no message; after it the session address is gone, so the later RCPT
			// records null.
			Respond(null, "QUIT", "QUIT", "");
			Respond(message, "RCPT", "RCPT TO:<a@x.example>\r\n", "250 OK");
			Assert.Null(Deliveries("quit@x").Single()[3]);
		}

		[Fact]
		public void SubmissionInsertsOnlyMessagesWithoutAClass()
		{
			MailMsg classed = Message("classed@x", "s@x.example", "", "a@x.example");
			// The tests expect a message with a class to be skipped; an unset MsgClass throws in
			// the stub when read.
			classed["MsgClass"] = "IPM.Note";
			Submit(classed);
			// "<>" is a bounce's null sender, and the tests expect it to be skipped.
			Submit(Message("bounce@x", "<>", "", "a@x.example"));
			Submit(Message("plain@x", "s@x.example", "", "a@x.example"));
			Assert.Empty(Rows("select * from SMTPLog where messageid in ('<classed@x>', '<bounce@x>')", ""));
			Assert.Single(Rows("select * from SMTPLog where messageid = @id", "plain@x"));
		}

		[Fact]
		public void PastTheTrialQuotaMessagesAreSkippedWithOneWarning()
		{
			// The quota counter is static, so messages from earlier tests may count as well. Only
			// the first and the last of the 105 are checked, which keeps the result the same
			// either way.
			for (int i = 0; i < 105; i++)
			{
				Submit(Message("quota" + i + "@x", "s@x.example", "", "a@x.example"));
			}
			Assert.Single(Rows("select * from SMTPLog where messageid = @id", "quota0@x"));
			Assert.Empty(Rows("select * from SMTPLog where messageid = @id", "quota104@x"));
			Assert.Equal(1, fixture.EventLogEntries("exceeded the 100 messages per day"));
		}

		[Fact]
		public void AChangedConfigFileTurnsOnStoredHeaders()
		{
			// The sink is expected to notice the rewritten file and log "Config file changed.";
			// the wait is at most 100 × 100 ms.
			fixture.WriteConfig("yes");
			for (int wait = 0; wait < 100 && fixture.EventLogEntries("Config file changed.") == 0; wait++)
			{
				Thread.Sleep(100);
			}
			Respond(Message("headers@x", "s@x.example", Relayed, "a@x.example"), "EHLO", "EHLO", "");
			string headers = Rows("select headers from SMTPLog where messageid = @id", "headers@x").Single()[0];
			Assert.Contains("Subject: Test headers@x", headers);
			// Only the header part is stored, not the body.
			Assert.DoesNotContain("Body", headers);
		}
	}
}
