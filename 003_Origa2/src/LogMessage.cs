/*
 * Read-only log entry that stamps the time of day when it is created and maps its kind to a short
 * marker, which the log window uses for display and file export.
 */
using System;


namespace Origa2
{
	public class LogMessage
	{
	    private string _logtime;
		private string _msg;
		private MessageType _type;

		public string logTime
		{
			get { return _logtime; }
		}

		public string logMessage
		{
			get { return _msg; }
		}

		public MessageType type
		{
			get { return _type; }
		}

        public string logDir
		{
            get {
                string dir = null;
                // Each MessageType maps to a marker; a value outside the enum leaves null.
                switch (_type)
                {
                    case MessageType.error: dir = "E"; break;
                    case MessageType.info: dir = "I"; break;
                    case MessageType.warning: dir = "W"; break;
                    case MessageType.input: dir = "<--"; break;
                    case MessageType.output: dir = "-->"; break;
                }
                return dir;
            }
		}

        public LogMessage(string message, MessageType type)
		{
            DateTime now = DateTime.Now;
            // The hour is unpadded and the rest zero-padded, e.g. 9:05:03.007; the time is taken
            // when the entry is built, not when it is shown.
            this._logtime = String.Format("{0}:{1:D2}:{2:D2}.{3:D3}", now.Hour, now.Minute, now.Second, now.Millisecond);
			_msg = message;
			_type = type;
		}
	}
}
