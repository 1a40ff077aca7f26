/*
 * Kinds of log entry; LogMessage.logDir turns each into a display marker.
 */
namespace Origa2
{
	public enum MessageType
	{
		input,
		output,
		error,
		warning,
		info
	};
}
