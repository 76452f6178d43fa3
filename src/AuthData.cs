using System;
using System.Globalization;
using Microsoft.Win32;

namespace AETaskRollupWebpart
{
    /// <summary>
    /// What the installation recorded about the product: the date it was installed, from the
    /// registry value InstallDate under HKEY_LOCAL_MACHINE\SOFTWARE\AETaskRollupWebpart.
    /// DateTime.MinValue when nothing usable is recorded, so that OnPreRender starts the
    /// evaluation period itself. A recorded date still to come would lengthen the evaluation and
    /// counts as nothing recorded.
    /// </summary>
    internal class AuthData
    {
        public DateTime InstallDate
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\AETaskRollupWebpart"))
                    {
                        object value = key == null ? null : key.GetValue("InstallDate");
                        DateTime d;
                        if (value is DateTime)
                            d = (DateTime)value;
                        else if (value == null || !DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                            return DateTime.MinValue;
                        return d > DateTime.Now ? DateTime.MinValue : d;
                    }
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }
    }
}
