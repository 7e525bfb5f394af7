/*
 * Tests RegistryUtils: typed reads parse the stored strings, a missing value reads as false or an
 * empty string, a named subkey holds its own values, and reads fall back to the old root
 * HKCU\LanleTro while writes go to HKCU\Software\LanleTro.
 */
using System;
using Microsoft.Win32;
using rensaRen.Utils;
using Xunit;

namespace rensaRen.Tests
{
    public class RegistryUtilsTests : RegistryIsolation
    {
        [Fact]
        public void TypedReadsParseStoredValues()
        {
            var id = Guid.NewGuid();
            // An int is stored and read back both as 42 and as the string "42".
            RegistryUtils.SetValue("UserId", 42);
            RegistryUtils.SetValue("LocalLicenseServerPort", "8080");
            RegistryUtils.SetValue("NewYearDecoration", "True");
            RegistryUtils.SetValue("WebLicenseServerGuid", id.ToString());
            // The three-argument form writes the value under the AutoUpdater subkey.
            RegistryUtils.SetValue("AutoUpdater", "PendingMenuRebuild", "Revit");

            Assert.Equal(42, RegistryUtils.GetValue<int>("UserId"));
            Assert.Equal("42", RegistryUtils.GetValue("UserId"));
            Assert.Equal(8080, RegistryUtils.GetValue<int>("LocalLicenseServerPort"));
            Assert.True(RegistryUtils.GetValue<bool>("NewYearDecoration"));
            Assert.Equal(id, RegistryUtils.GetValue<Guid>("WebLicenseServerGuid"));
            Assert.Equal("Revit", RegistryUtils.GetValue("AutoUpdater", "PendingMenuRebuild"));
            // A missing value gives false from HasParameter, false as bool and an empty string,
            // not null.
            Assert.False(RegistryUtils.HasParameter("UseProxySettings"));
            Assert.False(RegistryUtils.GetValue<bool>("UseProxySettings"));
            Assert.Equal(string.Empty, RegistryUtils.GetValue("UseProxySettings"));
        }

        [Fact]
        public void ReadsFallBackToTheOldRootAndWritesGoToTheNewOne()
        {
            try
            {
                // Writes straight to the old root, which the base class does not clear, so finally
                // deletes it.
                using (var old = Registry.CurrentUser.CreateSubKey("LanleTro"))
                    old.SetValue("CurrentLanguage", "en-US");

                // With the value only in the old root, reads still find it there.
                Assert.True(RegistryUtils.HasParameter("CurrentLanguage"));
                Assert.Equal("en-US", RegistryUtils.GetValue("CurrentLanguage"));

                // The write goes to Software\LanleTro, and the next read returns it, so the new
                // root is read before the old one.
                RegistryUtils.SetValue("CurrentLanguage", "ru-RU");

                Assert.Equal("ru-RU", RegistryUtils.GetValue("CurrentLanguage"));
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\LanleTro"))
                    Assert.Equal("ru-RU", key.GetValue("CurrentLanguage"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree("LanleTro", false);
            }
        }
    }
}
