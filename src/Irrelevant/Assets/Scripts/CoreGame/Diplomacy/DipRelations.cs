/*
 * Diplomatic relation flags, each a distinct bit from 1 to 0x400, so several can combine in one
 * value; Mask is 65535 and covers the low 16 bits.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	public enum DipRelations
	{
		Known = 1,
		AtWar = 2,
		KeepPeace = 4,
		Vassal = 8,
		Overlord = 0x10,
		DefensiveAlliance = 0x20,
		OffensiveAlliance = 0x40,
		EverContacted = 0x80,
		TradeEmbargo = 0x100,
		MilitarySupport = 0x200,
		MarriageAlliance = 0x400,
		Mask = 65535
	}
}
