/*
 * Reads and writes string and DWORD values under the application's key in
 * HKEY_CURRENT_USER\Software. Every read first opens that Software path and falls back to a key of
 * the same name directly under HKEY_CURRENT_USER, while every write creates or opens only the
 * Software path. Missing keys or values give an empty string or default(T) rather than an
 * exception.
 */
namespace rensaRen.Utils;

using System;
using System.Linq;
using Microsoft.Win32;

/// <summary>
/// Work with registry
/// </summary>
public static class RegistryUtils
{
    /// <summary>
    /// Checks if the specified registry parameter exists
    /// </summary>
    /// <param name="name">Name</param>
    public static bool HasParameter(string name)
    {
        // Both keys are opened read-only, and the fallback is tried only when the Software key is
        // absent.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro") ?? Registry.CurrentUser.OpenSubKey(@"LanleTro"))
        {
            return key != null && key.GetValueNames().Contains(name);
        }
    }

    /// <summary>
    /// Gets the specified registry parameter
    /// </summary>
    /// <param name="name">Name</param>
    public static string GetValue(string name)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro") ?? Registry.CurrentUser.OpenSubKey(@"LanleTro"))
        {
            // When the value is absent, the empty default is returned; a DWORD comes back as its
            // decimal text, for example 5 as "5".
            return key == null ? string.Empty : key.GetValue(name, string.Empty).ToString();
        }
    }

    /// <summary>
    /// Gets value from registry
    /// </summary>
    /// <param name="subKey">Subkey in LanleTro key</param>
    /// <param name="name">Value name</param>
    public static string GetValue(string subKey, string name)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro") ?? Registry.CurrentUser.OpenSubKey(@"LanleTro"))
        {
            // A missing parent key leaves key null, so subkey is null too and an empty string is
            // returned; using accepts a null resource.
            using (var subkey = key?.OpenSubKey(subKey))
            {
                return subkey == null ? string.Empty : subkey.GetValue(name, string.Empty).ToString();
            }
        }
    }

    /// <summary>
    /// Gets the specified registry parameter
    /// </summary>
    /// <param name="name">Name</param>
    public static T GetValue<T>(string name)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro") ?? Registry.CurrentUser.OpenSubKey(@"LanleTro"))
        {
            if (!(key != null && key.GetValueNames().Contains(name)))
                return default;
            var valueKind = key.GetValueKind(name);
            // For int, a DWORD unboxes directly and a string such as "42" is parsed; any other
            // kind, or text that does not parse, falls through to 0.
            if (typeof(T) == typeof(int))
            {
                if (valueKind == RegistryValueKind.DWord)
                    return (T)key.GetValue(name, 0);
                if (valueKind == RegistryValueKind.String)
                {
                    if (int.TryParse(key.GetValue(name).ToString(), out int result))
                        return (T)(object)result;
                }
            }
            if (typeof(T) == typeof(string))
                return (T)key.GetValue(name, string.Empty);
            if (typeof(T) == typeof(bool))
            {
                // Parsed from text, so "True" or "false" work, but a DWORD 1 gives "1", fails to
                // parse and yields false.
                if (bool.TryParse(key.GetValue(name).ToString(), out bool result))
                    return (T)(object)result;
            }
            if (typeof(T) == typeof(Guid))
            {
                // Text that is not a valid Guid yields default(Guid).
                if (Guid.TryParse(key.GetValue(name).ToString(), out Guid result))
                    return (T)(object)result;
            }
        }
        // Types other than int, string, bool and Guid always get default.
        return default;
    }

    /// <summary>
    /// Sets the specified value to registry
    /// </summary>
    /// <param name="name">Name</param>
    /// <param name="value">Value</param>
    public static void SetValue(string name, string value)
    {
        // CreateSubKey opens the key for writing and creates it when missing, so writes always
        // land under Software even when reads had used the fallback key.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\LanleTro"))
        {
            key?.SetValue(name, value, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Sets the specified int value to registry
    /// </summary>
    /// <param name="name">Name</param>
    /// <param name="value">Value</param>
    public static void SetValue(string name, int value)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\LanleTro"))
        {
            // Stored as a DWORD, so GetValue<int> reads it back without parsing.
            key?.SetValue(name, value, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Sets the value to registry
    /// </summary>
    /// <param name="subKey">Subkey in LanleTro key</param>
    /// <param name="name">Value name</param>
    /// <param name="value">Value</param>
    public static void SetValue(string subKey, string name, string value)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\LanleTro"))
        {
            // The nested key is created under the Software path, and GetValue(subKey, name) finds
            // it there once that key exists.
            using (var subkey = key?.CreateSubKey(subKey))
            {
                subkey?.SetValue(name, value, RegistryValueKind.String);
            }
        }
    }
}
