/*
 * Plain parameter holders that callers fill before an API call. Each carries the tokens, account
 * or captcha tokens the call needs, plus the mails, mail ids, folders, page or form fields that
 * the operation works on.
 */
using System;
using System.Collections.Generic;
using Telderia.Model;

namespace Telderia.Api.Parameters
{
	public class MarkMailsParameters
	{
		public Tokens Tokens { get; set; }
		/// <summary>
		/// Internal, so it can only be set from inside the API assembly.
		/// </summary>
		internal int Flag { get; set; }
		public IEnumerable<Mail> MarkedMails { get; set; }
	}

	public class MarkMailHeadersParameters
	{
		public Tokens Tokens { get; set; }
		internal int Flag { get; set; }
		public IEnumerable<string> MarkedMailsId { get; set; }
	}

	public class GetMailListParameters
	{
		/// <summary>
		/// Defaults mean an unset request asks for page 1 from both data sources.
		/// </summary>
		public GetMailListParameters()
		{
			Source = DataSource.Both;
			Page = 1;
		}

		public DataSource Source { get; set; }
		public bool UpdateFlds { get; set; }
		public bool UpdateMsgs { get; set; }
		public Tokens Tokens { get; set; }
		public Folder Folder { get; set; }
		public int Page { get; set; }
		public bool IsSearchMails { get; set; }
		public AccountInfo AccountInfo { get; set; }
	}

	public class AuthenticationParameters
	{
		/// <summary>
		/// Filled from the current account by the web client when it builds authentication
		/// parameters.
		/// </summary>
		public string Login;
		public string Password;
	}

	public class GetMailParameters
	{
		public Tokens Tokens { get; set; }
		public string MailId { get; set; }
		public bool ShowHtml { get; set; }
	}

	public class MoveMailsParameters
	{
		public Tokens Tokens { get; set; }
		public Folder ToFolder { get; set; }
		public string FromFolderId { get; set; }
		public IEnumerable<Mail> MovingMails { get; set; }
	}

	public class MoveMailHeadersParameters
	{
		public Tokens Tokens { get; set; }
		public Folder ToFolder { get; set; }
		public string FromFolderId { get; set; }
		public IEnumerable<string> MovingMailsId { get; set; }
	}

	public class PushParameters
	{
		public AccountInfo AccountInfo { get; set; }
		public Uri ChannelUri { get; set; }
		public PreferenceInfo Preference { get; set; }
		public string DepersonalizedString { get; set; }
		public bool IsUnsubscribe { get; set; }
		public string AppVersion { get; set; }
	}

	public class SendMailParameters
	{
		public SendType Action { get; set; }
		public Mail ActedMail { get; set; }
		public Tokens Tokens { get; set; }
		public Mail Mail { get; set; }
		/// <summary>
		/// Given as integer positions.
		/// </summary>
		public List<int> IndexesAttachToRemove { get; set; }
		public Mail MailHeader { get; set; }
	}

	public class SignUpParameters
	{
		public CaptchaTokens Tokens { get; set; }
		public string UserName { get; set; }
		public string Domain { get; set; }
		public string Password { get; set; }
		public string Captcha { get; set; }
		public string SecretQuestion { get; set; }
		public string SecretAnswer { get; set; }
		public string FirstName;
		public string LastName { get; set; }
		public DateTime Birthday { get; set; }
		public bool IsMaleGender { get; set; }
	}
}
