using Microsoft.Win32;
using System;
using System.Linq;

namespace rensaRen.Utils
{
    /// <summary>
    /// Работа с реестром Windows
    /// </summary>
    public static class RegistryUtils
    {
        /// <summary>
        /// Проверка наличия ключа в подразделе LanleTro
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool HasParameter(string name)
        {
            var subKey = 
                Registry.CurrentUser.OpenSubKey(@"Software\LanleTro") 
                ?? Registry.CurrentUser.OpenSubKey(@"LanleTro");
            if (subKey == null)
                return false;

            using (subKey)
            {
                return subKey.GetValueNames().Contains(name);
            }
        }

        /// <summary>
        /// Получение значения по ключу в подразделе LanleTro
        /// </summary>
        /// <param name="name"></param>
        public static string GetValue(string name)
        {
            var subKey = 
                Registry.CurrentUser.OpenSubKey(@"Software\LanleTro") 
                ?? Registry.CurrentUser.OpenSubKey(@"LanleTro");
            if (subKey == null)
                return string.Empty;

            using (subKey)
            {
                return subKey.GetValue(name, string.Empty).ToString();
            }
        }

        /// <summary>
        /// Получение значения без раздела LanleTro в реестре, но с указанием подраздела в разделе LanleTro
        /// </summary>
        /// <param name="subKey"></param>
        /// <param name="name"></param>
        public static string GetValue(string subKey, string name)
        {
            var lanleTroSubKey = 
                Registry.CurrentUser.OpenSubKey(@"Software\LanleTro") 
                ?? Registry.CurrentUser.OpenSubKey(@"LanleTro");
            if (lanleTroSubKey == null)
                return string.Empty;

            using (lanleTroSubKey)
            {
                var key = lanleTroSubKey.OpenSubKey(subKey);
                if (key == null)
                    return string.Empty;

                using (key)
                {
                    return key.GetValue(name, string.Empty).ToString();
                }
            }
        }

        /// <summary>
        /// Получение значения по ключу в подразделе LanleTro
        /// </summary>
        /// <param name="name"></param>
        public static T GetValue<T>(string name)
        {
            var subKey = 
                Registry.CurrentUser.OpenSubKey(@"Software\LanleTro") 
                ?? Registry.CurrentUser.OpenSubKey(@"LanleTro");
            if (subKey == null)
                return default;

            using (subKey)
            {
                if (!subKey.GetValueNames().Contains(name))
                    return default;

                var valueKind = subKey.GetValueKind(name);

                if (typeof(T) == typeof(int))
                {
                    if (valueKind == RegistryValueKind.DWord)
                        return (T)subKey.GetValue(name, 0);
                    if (valueKind == RegistryValueKind.String)
                        if (int.TryParse(subKey.GetValue(name).ToString(), out int intValue))
                            return (T)(object)intValue;
                }
                if (typeof(T) == typeof(string))
                    return (T)subKey.GetValue(name, string.Empty);
                if (typeof(T) == typeof(bool))
                    if(bool.TryParse(subKey.GetValue(name).ToString(), out bool boolValue))
                        return (T)(object)boolValue; 
                if (typeof(T) == typeof(Guid))
                    if(Guid.TryParse(subKey.GetValue(name).ToString(), out Guid guidValue))
                        return (T)(object)guidValue;
            }
            return default;
        }
        /// <summary>
        /// Запись значения в подраздел LanleTro
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void SetValue(string name, string value)
        {
            var parentKey = Registry.CurrentUser.CreateSubKey(@"Software\LanleTro");
            using (parentKey)
            {
                if (parentKey == null)
                    return;
                parentKey.SetValue(name, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Запись значения int в подраздел LanleTro
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void SetValue(string name, int value)
        {
            var parentKey = Registry.CurrentUser.CreateSubKey(@"Software\LanleTro");
            using (parentKey)
            {
                if (parentKey == null)
                    return;
                parentKey.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Запись значения без общего раздела LanleTro в реестре, но с подразделом в разделе LanleTro
        /// </summary>
        /// <param name="subKey"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void SetValue(string subKey, string name, string value)
        {
            var parentKey = Registry.CurrentUser.CreateSubKey(@"Software\LanleTro");
            using (parentKey)
            {
                var key = parentKey?.CreateSubKey(subKey);
                using (key)
                {
                    if (key == null)
                        return;
                    key.SetValue(name, value, RegistryValueKind.String);
                }
            }
        }
    }
}
