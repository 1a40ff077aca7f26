/*
 * Classification with an unknown default and two named variants, origa and origa2.
 */
namespace Origa2
{
	public enum OrigaType
	{
		unknown,
		origa,
		origa2
	};
}
