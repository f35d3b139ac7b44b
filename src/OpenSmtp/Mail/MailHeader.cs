using System.Security.Cryptography;

namespace OpenSmtp.Mail
{
  /// <summary>
  /// A MailHeader as defined in RFC822. A header is a key-value pair. Key is the name
  /// of the Header, value is the body of the Header.
  /// </summary>
	public class MailHeader
	{
    internal string name;
    internal string body;
    /// <summary>
    /// Stores both values as given, with no check, so either may be null.
    /// </summary>
    public MailHeader(string headerName,string headerBody)
    {
      name=headerName;
      body=headerBody;
    }
    /// <summary>
    /// Header name.
    /// </summary>
    public string Name
    {
      get
      {
        return name;
      }
      set
      {
        name=value;
      }
    }
    /// <summary>
    /// Header body, the value part of the pair.
    /// </summary>
    public string Body
    {
      get
      {
        return body;
      }
      set
      {
        body=value;
      }
    }		
	}
}
