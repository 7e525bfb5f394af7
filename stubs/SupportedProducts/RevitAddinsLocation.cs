// Stand-in for the outside library SupportedProducts: only the members rensaRen calls, written from its callers.

using System;
using System.IO;

namespace SupportedProducts.Products
{
    /// <summary>
    /// Revit add-ins folders
    /// </summary>
    public static class RevitAddinsLocation
    {
        /// <summary>
        /// Add-ins folder of the Revit version: the user's (ApplicationData\Autodesk\Revit\Addins\&lt;version&gt;) or, with
        /// <paramref name="allUsers"/>, the one for all users (CommonApplicationData\...)
        /// </summary>
        /// <param name="revitVersion">Revit version</param>
        /// <param name="allUsers">Folder for all users</param>
        public static string GetAddinFolder(string revitVersion, bool allUsers)
        {
            var root = Environment.GetFolderPath(
                allUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData);
            return Path.Combine(root, "Autodesk", "Revit", "Addins", revitVersion);
        }
    }
}
