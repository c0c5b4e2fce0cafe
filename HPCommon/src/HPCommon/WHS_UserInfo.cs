/*
 * Read-only record of one user: account name, first and last name, and whether the user has remote
 * access, all fixed by the constructor and exposed through get-only properties.
 */
namespace HPCommon
{
    /// <summary>
    /// encapsulates information about a WHS user.
    /// </summary>
    public class WHS_UserInfo
    {
        private readonly string name;
        private readonly string firstName;
        private readonly string lastName;
        private readonly bool isRemoteAccessUser;

        /// <summary>
        /// Arguments are stored as given; null or empty names are accepted.
        /// </summary>
        public WHS_UserInfo(string name, string firstName, string lastName, bool isRemoteAccessUser)
        {
            this.name = name;
            this.firstName = firstName;
            this.lastName = lastName;
            this.isRemoteAccessUser = isRemoteAccessUser;
        }

        public string Name
        {
            get { return name; }
        }

        public string FirstName
        {
            get { return firstName; }
        }

        public string LastName
        {
            get { return lastName; }
        }

        public bool IsRemoteAccessUser
        {
            get { return isRemoteAccessUser; }
        }
    }
}
