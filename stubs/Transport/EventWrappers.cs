// Stand-in for the managed wrappers over the SMTP service's interop (Microsoft.Exchange.Transport.EventWrappers), with
// the members the project uses; each reads the interop object it wraps.
using System.Collections;
using Microsoft.Exchange.Transport.EventInterop;

namespace Microsoft.Exchange.Transport.EventWrappers
{
	public enum MessageStatus
	{
		Success = 0
	}

	public class Recip
	{
		public Recip(string address)
		{
			SMTPAddress = address;
		}

		public string SMTPAddress { get; private set; }
	}

	public class Message
	{
		private MailMsg message;

		public Message(MailMsg message)
		{
			this.message = message;
		}

		public string Rfc822MsgId { get { return (string)message["Rfc822MsgId"]; } }
		public string Rfc822MsgSubject { get { return (string)message["Rfc822MsgSubject"]; } }
		public string Rfc822FromAddress { get { return (string)message["Rfc822FromAddress"]; } }
		public string SenderAddressSMTP { get { return (string)message["SenderAddressSMTP"]; } }
		public uint SizeHint { get { return (uint)message["SizeHint"]; } }
		public object MsgClass { get { return message["MsgClass"]; } }
		public MessageStatus MessageStatus { get { return (MessageStatus)message["MessageStatus"]; } }
		public RecipCollection Recips { get { return new RecipCollection((string[])message["Recipients"]); } }

		public byte[] ReadContent(uint offset, uint length)
		{
			return message.ReadContent(offset, length);
		}

		public class RecipCollection : IEnumerable
		{
			private string[] addresses;

			public RecipCollection(string[] addresses)
			{
				this.addresses = addresses;
			}

			public IEnumerator GetEnumerator()
			{
				foreach (string address in addresses)
				{
					yield return new Recip(address);
				}
			}
		}
	}

	public class SmtpServerResponseContext
	{
		private ISmtpServerResponseContext context;

		public SmtpServerResponseContext(ISmtpServerResponseContext context)
		{
			this.context = context;
		}

		public string CommandKeyword { get { return context.CommandKeyword; } }
		public string Command { get { return context.Command; } }
		public string Response { get { return context.Response; } }
		public int SmtpStatusCode { get { return context.SmtpStatusCode; } }
	}

	public class MailMsgPropertyBag
	{
		private PropertyBag bag;

		public MailMsgPropertyBag(object bag)
		{
			this.bag = (PropertyBag)bag;
		}

		public string Server_CATSchema { get { return (string)bag["Server_CATSchema"]; } }

		public string GetStringA(int propertyId)
		{
			return (string)bag[propertyId];
		}
	}
}
