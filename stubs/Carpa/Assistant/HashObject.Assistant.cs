// Stand-in for the Carpa page framework: adding several named values to a record at once.
namespace Carpa.Web.Script
{
	public partial class HashObject
	{
		/// <summary>Adds each key with the value at the same place (null where values run short).</summary>
		public void Add(string[] keys, object[] values)
		{
			for (int i = 0; i < keys.Length; i++)
				Add(keys[i], values != null && i < values.Length ? values[i] : null);
		}
	}
}
