// Stand-in for the older Top4Net SDK: the rating results by name (0 stands for "any" in the program's queries).
namespace Top4Net
{
	public enum RateResult
	{
		good = 1,
		neutral = 2,
		bad = 3
	}
}
