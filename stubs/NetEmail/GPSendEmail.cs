// Stand-in for the mail-sending library the code names NetEmail: one mail (sender, receiver,
// subject, body) sent through an SMTP server with an account; the work is handed on to
// System.Net.Mail.
using System.Net;
using System.Net.Mail;

namespace NetEmail
{
	public enum GPAuthType
	{
		Login
	}

	public interface IGPSendEmail
	{
		string FromEmail { get; set; }
		string ToEmail { get; set; }
		string Subject { get; set; }
		string Message { get; set; }
		bool IsBodyHtml { get; set; }
		string Account { get; set; }
		string Password { get; set; }
		string ServerHost { get; set; }
		int Port { get; set; }
		bool UseSSL { get; set; }
		GPAuthType AuthType { get; set; }
		bool Send();
	}

	public class GPSendEmail : IGPSendEmail
	{
		public string FromEmail { get; set; }
		public string ToEmail { get; set; }
		public string Subject { get; set; }
		public string Message { get; set; }
		public bool IsBodyHtml { get; set; }
		public string Account { get; set; }
		public string Password { get; set; }
		public string ServerHost { get; set; }
		public int Port { get; set; }
		public bool UseSSL { get; set; }
		public GPAuthType AuthType { get; set; }

		/// <summary>Sends the mail; a refused or unreachable server throws.</summary>
		public bool Send()
		{
			using (MailMessage mail = new MailMessage(FromEmail, ToEmail, Subject, Message))
			using (SmtpClient client = new SmtpClient(ServerHost, Port))
			{
				mail.IsBodyHtml = IsBodyHtml;
				client.EnableSsl = UseSSL;
				client.Credentials = new NetworkCredential(Account, Password);
				client.Send(mail);
			}
			return true;
		}
	}
}
