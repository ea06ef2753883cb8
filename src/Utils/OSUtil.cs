/*
 * Reports whether the running OS is Windows with major version 10 or later.
 */
using System;

namespace ConfigApp.Utils
{
    public static class OSUtil
    {
        public static bool IsWindows10OrGreater
        {
            get
            {
                return OperatingSystem.IsWindowsVersionAtLeast(10);
            }
        }
    }
}
