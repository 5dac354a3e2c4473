/*
 * The graphics presets the game offers, from cheapest to best looking.
 */
namespace CylaVik.Core.Options;

public enum GraphicsQuality
{
	Low,
	Medium,
	High
}
