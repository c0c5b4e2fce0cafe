using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections;
using System.Security.Principal;

namespace HPCommon
{
    /// <summary>
    /// Enumerates local accounts through Netapi32 and caches the first admin-privilege account name
    /// it sees.
    /// </summary>
    public class WHSUser
    {
        const int UF_ACCOUNTDISABLE = 0x0002;
        const int UF_LOCKOUT = 0x0010;

        const int FILTER_NORMAL_ACCOUNT = 0x0002;

        /// <summary>
        /// Values of usri11_priv.
        /// </summary>
        const uint USER_PRIV_GUEST = 0;
        const uint USER_PRIV_USER = 1;
        const uint USER_PRIV_ADMIN = 2;

        const string HomeServerUsersGroup = "Windows Home Server Users";

        //use DLL import to get other users information, instead of pinvoke c# http://www.pinvoke.net
        [DllImport("Netapi32.dll")]
        private extern static int NetUserEnum([MarshalAs(UnmanagedType.LPWStr)] string servername,
                                      int level,
                                      int filter,
                                      out IntPtr bufptr,
                                      int prefmaxlen,
                                      out int entriesread,
                                      out int totalentries,
                                      out int resume_handle);

        //free the memory using this
        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(
            IntPtr Buffer);

        /// <summary>
        /// structure of USER_INFO_11 
        /// Holds all of the information that describes a user account. 
        /// This includes information such as the user name, the user's privilege level, 
        /// the user's account control information, and other information that goes with a user account.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class USER_INFO_11
        {
            /// <summary>
            /// Field order and types must follow the native level-11 layout, since PtrToStructure
            /// reads the buffer in declaration order and SizeOf gives the step between entries.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri11_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri11_comment;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri11_usr_comment;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri11_full_name;
            public uint usri11_priv;
            public uint usri11_auth_flags;
            public uint usri11_password_age;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri11_home_dir;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri11_parms;
            public uint usri11_last_logon;
            public uint usri11_last_logoff;
            public uint usri11_bad_pw_count;
            public uint usri11_num_logons;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri11_logon_server;
            public uint usri11_country_code;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri11_workstations;
            public uint usri11_max_storage;
            public uint usri11_units_per_week;
            public IntPtr usri11_logon_hours;
            public uint usri11_code_page;
        };


        //example of marshaling(PINVOKE)  http://www.pinvoke.net/default.aspx/netapi32.netusergetlocalgroups
        [DllImport("Netapi32.dll")]
        public static extern int NetUserGetLocalGroups(
        [MarshalAs(UnmanagedType.LPWStr)]
            string servername,
        [MarshalAs(UnmanagedType.LPWStr)]
            string username,
        int level,
        int flags,
        out IntPtr bufptr,
        int prefmaxlen,
        out int entriesread,
        out int totalentries);
        //Structure for NetUserGetLocalGroups
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_USERS_INFO_0
        {
            /// <summary>
            /// Level 0 carries only the group name, so this single field is the whole entry and its
            /// size is the step between entries.
            /// </summary>
            public string groupname;
        };


        private static string adminUser;
        /// <summary>
        /// Filled as a side effect of WHSUsers. If no admin-privilege account turns up, the fixed
        /// name is cached and returned from then on.
        /// </summary>
        public static string Adminstrator
        {
            get
            {
                if (adminUser == null)
                {
                    WHSUsers();
                    if (adminUser == null)
                    {
                        adminUser = "Administrator";    // best guess, not guaranteed to be right!
                    }
                }
                return adminUser;
            }
        }

        /// <summary>
        /// needs Admin rights to verify
        /// </summary>
        public static bool IsWHSUser(string userName)
        {
            IntPtr bufPtr = IntPtr.Zero;
            try
            {
                //USE NetUserGetLocalGroups to get groups. if user is in the "Windows Home Server Users" group, then the user is a WHS user
                //based on the structure "PINVOKE", we define out parameteres and call the method
                int entriesread, totalentries;
                // Level 0 with a prefmaxlen of -1, so the API allocates what all the groups need
                // and returns them in one call.
                int retVal = NetUserGetLocalGroups(null, userName, 0, 0, out bufPtr, -1, out entriesread, out totalentries);
                //if successfully verified and we have entries
                if (retVal == 0 && entriesread > 0)
                {
                    LOCALGROUP_USERS_INFO_0 Info;
                    IntPtr iter = bufPtr;
                    //loop through each entry
                    for (int index = 0; index < entriesread; index++)
                    {
                        Info = (LOCALGROUP_USERS_INFO_0)Marshal.PtrToStructure(
                            iter, typeof(LOCALGROUP_USERS_INFO_0));
                        iter = (IntPtr)(iter.ToInt64() + Marshal.SizeOf(typeof(LOCALGROUP_USERS_INFO_0)));

                        //if the user is in the WHS group
                        if (Info.groupname != null && Info.groupname.Trim() == HomeServerUsersGroup)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            finally
            {
                // Freed on every return path, including the early true from inside the loop.
                if (bufPtr != IntPtr.Zero)
                    NetApiBufferFree(bufPtr);
            }
        }

        /// <summary>
        /// Method to get all the WHS users in the system.  Should only return
        /// IXVEVO media users, not remote access users, internal users, etc.
        /// </summary>
        public static WHS_UserInfo[] WHSUsers()
        {
            ArrayList whsUserList = new ArrayList();

            int entriesread;
            int totalentries;
            int resumeHandle;
            IntPtr ptr;

            // Level 11, normal accounts only. A prefmaxlen of -1 lets the API allocate whatever is
            // needed, so all entries arrive in one call.
            int retval = NetUserEnum(null, 11, FILTER_NORMAL_ACCOUNT,
                out ptr, -1, out entriesread, out totalentries, out resumeHandle);

            if (retval == 0 && entriesread > 0)
            {
                USER_INFO_11 info;
                IntPtr iter = ptr;

                // Iterate through all users
                for (int i = 0; i < entriesread; i++)
                {
                    info = (USER_INFO_11)Marshal.PtrToStructure(iter, typeof(USER_INFO_11));
                    iter = (IntPtr)(iter.ToInt64() +
                        Marshal.SizeOf(typeof(USER_INFO_11)));

                    // Keeps only the first admin-privilege account in enumeration order, and only
                    // while adminUser is unset.
                    if (info.usri11_priv == USER_PRIV_ADMIN && adminUser == null)
                    {
                        adminUser = info.usri11_name;
                    }

                    // The enumeration returns a lot of users we don't care about.
                    // Select only users that are:
                    // a) interactive (priv == USER), and
                    // b) enabled, and
                    // c) not locked out, and
                    // d) in the Windows Home Server Users group
                    if (info.usri11_priv != USER_PRIV_ADMIN &&
                        info.usri11_priv != USER_PRIV_GUEST &&
                        (info.usri11_auth_flags & UF_ACCOUNTDISABLE) == 0 &&
                        (info.usri11_auth_flags & UF_LOCKOUT) == 0 &&
                        IsWHSUser(info.usri11_name))
                    {
                        string userName = info.usri11_name;

                        // Try to load the user's FirstName and LastName from our
                        // registry _first_, since we can't guarantee that the
                        // user actually filled out the WHS console's FullName field.

                        string regkey = "SOFTWARE\\Microsoft\\Windows Home Server\\User Manager\\Users\\" + userName;

                        // Registry names take precedence. FullName is used only when both come
                        // back empty.
                        string firstName = RegistryHelper.GetStringValue(regkey, "FirstName", string.Empty);
                        string lastName = RegistryHelper.GetStringValue(regkey, "LastName", string.Empty);

                        // If neither field is set, try to split the FullName up.

                        if (firstName == string.Empty &&
                            lastName == string.Empty &&
                            info.usri11_full_name.Length > 0)
                        {
                            // Splits at the last space, so "Mary Ann Smith" gives first "Mary Ann"
                            // and last "Smith". A space only at index 0 takes the no-space branch.
                            int lastSpace = info.usri11_full_name.LastIndexOf(' ');

                            if (lastSpace > 0)
                            {
                                // There is a space. Break out the FirstName/LastName.
                                firstName = info.usri11_full_name.Substring(0, lastSpace).Trim();
                                lastName = info.usri11_full_name.Substring(lastSpace).Trim();
                            }
                            else
                            {
                                // No space.  Put it all in the FirstName field and leave the LastName blank.
                                firstName = info.usri11_full_name;
                                lastName = "";
                            }
                        }

                        // Read from the same per-user key. An absent value means false.
                        bool isRemoteAccessUser = RegistryHelper.GetBoolValue(regkey, "IsRemoteAccessUser", false);

                        WHS_UserInfo user = new WHS_UserInfo(userName, firstName, lastName, isRemoteAccessUser);

                        whsUserList.Add(user);
                    }
                }
            }

            // Released only after the loop has finished reading every entry from the buffer.
            NetApiBufferFree(ptr);
            
            // An empty array when no account qualifies.
            return (WHS_UserInfo[])whsUserList.ToArray(typeof(WHS_UserInfo));
        }

    }
}
