/*
 * Places a cell's detail text either at the bottom or to the right.
 */
namespace Hermes.Forms
{
	public enum iOSDetailPosition
	{
		Bottom,
		Right
	}
}
