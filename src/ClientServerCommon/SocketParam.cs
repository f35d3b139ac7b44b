namespace ClientServerCommon
{
	/// <summary>
	/// Summary description for SocketParam.
	/// </summary>
	public class SocketParam
	{
		//packet length len
		//format: flaglen (content length(content) )
		//format: |flaglen||1||content length(content)(2，1，1)||content(x)|
		public static readonly int MESSAGE_FLAG_LEN_LEN = 1;
		public static readonly int MESSAGE_ID_LEN = 2;
		/// <summary>
		/// Widths are in bytes and match the header format described above.
		/// </summary>
		public static readonly int MESSAGE_CONTENT_LEN_LEN = 4;

		//time out of reading a packet
		public static readonly int SOCKET_TIME_OUT = 10000;

		//used to protect dead waiting when client disconnect
		public static readonly int MAX_MESSAGE_LEN = 1024 * 100;//100kb

		//network
		public static readonly int RECEIVE_BUFF_LEN = 1024;//1kb
		/// <summary>
		/// Defaults for accepted sockets; SetBufferSize overrides them. ReadReceiveBuff reads at
		/// most the socket's receive buffer size per pass, so by default one read takes at most 1
		/// KB.
		/// </summary>
		public static readonly int SEND_BUFF_LEN = 1024;//1kb

		//send safe value = SEND_BUFF_LEN/SEND_SAFE_VALUE
		public static readonly int SEND_SAFE_VALUE = 10;

		public SocketParam()
		{
		}
	}
}
