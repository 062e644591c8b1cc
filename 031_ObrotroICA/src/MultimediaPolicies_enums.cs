/*
 * Numeric values for the sound quality and Flash behavior policy settings.
 */
namespace Obrotro.ICA
{
	public enum EnumSoundQuality
	{
		Low = 0,
		Medium = 1,
		High = 2
	}

	public enum EnumFlashBehavior
	{
		Disable = 0,
		Enable = 1,
		Block = 2
	}
}
