/*
 * Accessory choices for an iOS cell, with None for no accessory.
 */
namespace Hermes.Forms
{
	public enum iOSAccessory
	{
		Checkmark,
		DetailButton,
		DetailDisclosureButton,
		DisclosureIndicator,
		None
	}
}
