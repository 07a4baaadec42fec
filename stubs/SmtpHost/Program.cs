// Stand-in for the SMTP service that loads the sink: creates MessageReceiver as the service does and feeds it one
// message in the service's order: submission, EHLO, one RCPT per recipient, end of data, QUIT.
using System;
using System.IO;
using ManagedSinks;
using Microsoft.Exchange.Transport.EventInterop;

namespace SmtpHostStandIn
{
	public class Program
	{
		/// <summary>
		/// Arguments: the message file, the remote server's address, the envelope sender, the end-of-data reply, then each
		/// recipient followed by the reply to its RCPT.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length < 6 || args.Length % 2 != 0)
			{
				Console.Error.WriteLine("usage: SmtpHost.exe <message file> <remote address> <sender> <end-of-data reply> <recipient> <RCPT reply> [<recipient> <RCPT reply> ...]");
				return 2;
			}
			string[] recipients = new string[args.Length / 2 - 2];
			for (int i = 0; i < recipients.Length; i++)
			{
				recipients[i] = args[4 + 2 * i];
			}
			MailMsg message = new MailMsg(File.ReadAllBytes(args[0]), args[2], recipients);
			PropertyBag session = new PropertyBag();
			session["Server_CATSchema"] = args[1];

			MessageReceiver sink = new MessageReceiver();
			((IEventIsCacheable)sink).IsCacheable();
			try
			{
				((IMailTransportSubmission)sink).OnMessageSubmission(message, null, IntPtr.Zero);
			}
			catch (System.Exception ex)
			{
				Console.WriteLine("Submission: the sink's call failed: {0}", ex.Message);
			}
			Respond(sink, session, message, "EHLO", "EHLO", "");
			for (int i = 0; i < recipients.Length; i++)
			{
				Respond(sink, session, message, "RCPT", string.Format("RCPT TO:<{0}>\r\n", recipients[i]), args[5 + 2 * i]);
			}
			Respond(sink, session, message, "_EOD", "_EOD", args[3]);
			Respond(sink, session, null, "QUIT", "QUIT", "");
			return 0;
		}

		/// <summary>
		/// One response event; a failed call is reported and the session goes on, as the service does.
		/// </summary>
		private static void Respond(MessageReceiver sink, object session, MailMsg message, string keyword, string command, string reply)
		{
			try
			{
				((ISmtpServerResponseSink)sink).OnSmtpServerResponse(null, session, message, new SmtpResponseContext(keyword, command, reply));
			}
			catch (System.Exception ex)
			{
				Console.WriteLine("{0}: the sink's call failed: {1}", keyword, ex.Message);
			}
		}
	}
}
