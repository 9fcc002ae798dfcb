using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Docker.Service.HttpAPI
{
    public static class UserProfile
    {
        [DllImport("userenv.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetUserProfileDirectory(IntPtr hToken,
           StringBuilder lpProfileDir, ref int lpcchSize);

        /// <summary>
        /// Obtain the user profile path using the Windows API.
        /// </summary>
        /// <param name="identity">Windows identity of the user to obtain the profile path for</param>
        /// <returns>Path to user profile</returns>
        public static string GetProfilePath(WindowsIdentity identity)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            IntPtr token = identity.Token;
            int pathLength = 0;
            // The first call passes no buffer to get the required length; zero length means the
            // query failed.
            GetUserProfileDirectory(token, null, ref pathLength);
            
            if (pathLength == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The buffer is sized from the length returned by the first call.
            var path = new StringBuilder(pathLength);
            if (!GetUserProfileDirectory(token, path, ref pathLength))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return path.ToString();
        }
    }
}
