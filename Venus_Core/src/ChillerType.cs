/*
 * Chiller kinds with zero-based values; Coolant is an alias sharing Chiller's value.
 */
namespace Venus_Core
{
	public enum ChillerType
	{
		Chiller,//冷却液冷机
		WallChiller,//侧壁冷机
		InnerChiller,
		OuterChiller,
		TopChiller,
		Coolant = Chiller
	}
}
