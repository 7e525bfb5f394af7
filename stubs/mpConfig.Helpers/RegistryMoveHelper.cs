// Stand-in for the outside library mpConfig.Helpers: only the members rensaRen calls, written from its callers.
// The program still reads the old key HKCU\LanleTro where HKCU\Software\LanleTro is missing (RegistryUtils), and it
// does so before it calls Move; Move carries the old key over to the new place.

using Microsoft.Win32;

namespace mpConfig.Helpers
{
    /// <summary>
    /// Moves the settings to their current registry key
    /// </summary>
    public static class RegistryMoveHelper
    {
        private const string OldKey = "LanleTro";
        private const string NewKey = @"Software\LanleTro";

        /// <summary>
        /// Copies HKCU\LanleTro with its subkeys to HKCU\Software\LanleTro, where values that already exist stay,
        /// and deletes the old key. Without the old key it does nothing
        /// </summary>
        public static void Move()
        {
            using (var oldKey = Registry.CurrentUser.OpenSubKey(OldKey))
            {
                if (oldKey == null)
                    return;
                using (var newKey = Registry.CurrentUser.CreateSubKey(NewKey))
                    Copy(oldKey, newKey);
            }

            Registry.CurrentUser.DeleteSubKeyTree(OldKey);
        }

        private static void Copy(RegistryKey from, RegistryKey to)
        {
            foreach (var name in from.GetValueNames())
            {
                if (to.GetValue(name) == null)
                    to.SetValue(name, from.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), from.GetValueKind(name));
            }

            foreach (var name in from.GetSubKeyNames())
            {
                using (var fromSubKey = from.OpenSubKey(name))
                using (var toSubKey = to.CreateSubKey(name))
                    Copy(fromSubKey, toSubKey);
            }
        }
    }
}
