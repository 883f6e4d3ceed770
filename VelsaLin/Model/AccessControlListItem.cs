/*
 * Holds one access-control list entry whose display name is what ToString returns, so a list of
 * entries shows that name.
 */
using DalroFen.Utils;

namespace VelsaLin.Model
{
    public class AccessControlListItem {
        public AccessControlListItem(string displayName, string dataValue) {
            DisplayName = displayName;
            DataValue = dataValue;
            UserType = UserType.User;
        }

        /// <summary>
        /// Runs the two-argument constructor first, then overwrites its User default with userType;
        /// the shorter form leaves Location null.
        /// </summary>
        public AccessControlListItem(string displayName, string dataValue, UserType userType, string location) :
            this(displayName, dataValue) {
            UserType = userType;
            Location = location;
        }

        public string DataValue;

        public string DisplayName;

        public string Location;

        public UserType UserType;

        public override string ToString() {
            return DisplayName;
        }
    }
}
