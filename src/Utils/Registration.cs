/*
 * Reads disk drive models, interface types and serial numbers through WMI and checks them against
 * a registration key. HdCollection builds the drive list, and GetHdSerialNumbersString joins the
 * serial numbers with ':'. IsMatchHdSerialNumbers decrypts the key into a ':'-separated list and
 * looks for an entry the two lists share.
 */
namespace rensaRen.Utils;

using mp.Core;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;

/// <summary>
/// Registration utils
/// </summary>
public static class Registration
{
    /// <summary>
    /// Gets the serial numbers (contact by ':') from the hard drives
    /// </summary>    
    public static string GetHdSerialNumbersString()
    {
        var stringList1 = new List<string>();
        foreach (HardDrive hardDrive in HdCollection())
            stringList1.Add(hardDrive.SerialNo);
        // Example: drives with serials "A1" and "B2" give "A1:B2"; a drive that got no serial adds
        // an empty item.
        return string.Join(":", (IEnumerable<string>)stringList1);
    }

    /// <summary>
    /// Compares the hard drive serial numbers with the remote registration key
    /// </summary>
    /// <param name="remoteRegKey">The value of the 'w' field from the XML-file with user data</param>
    public static bool IsMatchHdSerialNumbers(string remoteRegKey)
    {
        // Decrypts with the fixed parameters passed here, then splits the result on ':' into the
        // registered serial numbers.
        var source = Crypto.Decrypt(remoteRegKey, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "SHA1", 3,
            "IV_PLACEHOLDER16", 256).Split(':');
        var strArray = GetHdSerialNumbersString().Split(':');
        // One shared serial is enough, so "A1:C3" against "B2:A1" matches on "A1"; the comparison
        // is exact and case-sensitive.
        return source.Intersect(strArray).Any();
    }

    /// <summary>
    /// Gets the value of the Hard drive collection
    /// </summary>
    public static ArrayList HdCollection()
    {
        var arrayList = new ArrayList();

        try
        {
            // Any exception ends this loop and keeps the drives added so far; when WMI cannot be
            // queried, an empty list is returned.
            var managementObjectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject managementObject in managementObjectSearcher.Get())
            {
                var hardDrive = new HardDrive
                {
                    Model = managementObject["Model"].ToString(),
                    Type = managementObject["InterfaceType"].ToString()
                };
                arrayList.Add(hardDrive);
            }
        }
        catch
        {
            // ignore
        }

        try
        {
            var managementObjectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
            // Serials are paired with drives by position in the two result sets: the n-th physical
            // medium fills the n-th drive, extra media are ignored, and drives without a partner
            // keep a null SerialNo.
            var index = 0;
            foreach (ManagementObject managementObject in managementObjectSearcher.Get())
            {
                // A missing serial becomes "None", and the others are trimmed of surrounding
                // spaces.
                if (index < arrayList.Count)
                    ((HardDrive)arrayList[index]).SerialNo =
                        managementObject["SerialNumber"]?.ToString().Trim() ?? "None";
                index++;
            }
        }
        catch
        {
            // ignore
        }

        return arrayList;
    }

    /// <summary>
    /// Hard drive class
    /// </summary>
    public class HardDrive
    {
        /// <summary>
        /// Creates new instance of hard disk
        /// </summary>
        public HardDrive()
        {
            SerialNo = null;
            Type = null;
            Model = null;
        }

        /// <summary>
        /// Model
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Type
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Serial number
        /// </summary>
        public string SerialNo { get; set; }
    }
}
