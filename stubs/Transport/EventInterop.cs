// Stand-in for the SMTP service's COM interop (Microsoft.Exchange.Transport.EventInterop): the sink interfaces the
// service calls, and the message, session and response objects it hands to a sink, with the members the project uses.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Exchange.Transport.EventInterop
{
	public interface IEventIsCacheable
	{
		void IsCacheable();
	}

	public interface IMailTransportNotify
	{
	}

	public interface IMailTransportSubmission
	{
		void OnMessageSubmission(MailMsg message, IMailTransportNotify notify, IntPtr context);
	}

	public interface ISmtpServerResponseSink
	{
		void OnSmtpServerResponse(object server, object session, MailMsg message, ISmtpServerResponseContext context);
	}

	public interface ISmtpServerResponseContext
	{
		string CommandKeyword { get; }
		string Command { get; }
		string Response { get; }
		int SmtpStatusCode { get; }
	}

	/// <summary>
	/// Properties by name, as a message or a session holds them. Reading one that was never set fails, as the COM call does.
	/// </summary>
	public class PropertyBag
	{
		private Hashtable properties = new Hashtable();

		public object this[object name]
		{
			get
			{
				if (! properties.ContainsKey(name))
				{
					throw new COMException(string.Format("Property {0} is not set.", name));
				}
				return properties[name];
			}
			set { properties[name] = value; }
		}
	}

	/// <summary>
	/// A message as the SMTP service hands it in: its raw RFC 822 content, its envelope, and the properties the service
	/// reads from its header.
	/// </summary>
	public class MailMsg : PropertyBag
	{
		private byte[] content;

		public MailMsg(byte[] content, string sender, string[] recipients)
		{
			this.content = content;
			this["SenderAddressSMTP"] = sender;
			this["Recipients"] = recipients;
			this["SizeHint"] = (uint)content.Length;
			this["MessageStatus"] = 0;
			string header = Regex.Split(Encoding.ASCII.GetString(content), "\r?\n\r?\n")[0];
			SetFromHeader(header, "Message-ID", "Rfc822MsgId");
			SetFromHeader(header, "Subject", "Rfc822MsgSubject");
			SetFromHeader(header, "From", "Rfc822FromAddress");
		}

		private void SetFromHeader(string header, string field, string property)
		{
			Match match = Regex.Match(header, "^" + field + ":[ \t]*(.*?)\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			if (match.Success)
			{
				this[property] = match.Groups[1].Value;
			}
		}

		/// <summary>
		/// Up to length bytes of the content from offset; reading at or past its end throws EndOfStreamException.
		/// </summary>
		public byte[] ReadContent(uint offset, uint length)
		{
			if (offset >= content.Length)
			{
				throw new EndOfStreamException();
			}
			byte[] chunk = new byte[Math.Min(length, content.Length - offset)];
			Array.Copy(content, offset, chunk, 0, chunk.Length);
			return chunk;
		}
	}

	/// <summary>
	/// The SMTP command a response answers, and the reply; the status code is the reply's first three digits.
	/// </summary>
	public class SmtpResponseContext : ISmtpServerResponseContext
	{
		public SmtpResponseContext(string commandKeyword, string command, string response)
		{
			CommandKeyword = commandKeyword;
			Command = command;
			Response = response;
		}

		public string CommandKeyword { get; private set; }
		public string Command { get; private set; }
		public string Response { get; private set; }

		public int SmtpStatusCode
		{
			get { return int.Parse(Response.Substring(0, 3)); }
		}
	}
}
