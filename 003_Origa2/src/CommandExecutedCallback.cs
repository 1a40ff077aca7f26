/*
 * Delegate signatures for reporting an executed command, navigating back to a page, and posting
 * indexed status text.
 */
namespace Origa2
{
	public delegate void CommandExecutedCallback(CommandRecord cr);
	public delegate void NavigateBackCallback(PageType page);
    public delegate void StatusMessageCallback(int index, string text);
    
}
