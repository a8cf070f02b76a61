/*
 * Plain data holder pairing a numeric id and name with a permission flag.
 */
namespace Narnia.BaseInfo
{
    public class UserPower
    {
        public int id = 0;
        public string name;
        /// <summary>
        /// Starts false, so a new entry is not permitted until set.
        /// </summary>
        public bool permit = false;
    }

}
