/*
 * Defines the delegate type used to deliver a CommandRecord to event handlers.
 */
namespace Origa2
{
	public delegate void ComandEventHandler(CommandRecord cr);


}
