/*
 * Reads the current user's powers from the session string UserPowers.
 */
namespace Narnia {
    public class UserPowerHelper {
        public static bool GetLoginUserPower(UserPowers userPower) {
            string userPowerString = GetUserPowerString();
            int index = (int)userPower;
            // A power is granted only if the character at its enum value's index is '1', and a
            // string too short for that index means not granted. For example, "0101" grants values
            // 1 and 3.
            return (userPowerString.Length > index) && (userPowerString[index] == '1');
        }

        private static string GetUserPowerString() {
            return (string)AppUtils.CurrentSession["UserPowers"];
        }
    }
}
