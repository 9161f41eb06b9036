/*
 * Groups sounds by source, with explicit values so each category keeps its number even if members
 * are reordered.
 */
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
	/// <summary>
	/// Audio routing groups.
	/// </summary>
	[MovedFrom(true, "", null, null)]
	public enum RCCP_AudioCategory
	{
		Engine = 0,
		Tires = 1,
		Impacts = 2,
		Other = 3,
		Exhaust = 4,
		Turbo = 5,
		ExhaustFire = 6
	}
}
