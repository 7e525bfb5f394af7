/*
 * Tests that PendingMenuRebuild keeps its set of products in the AutoUpdater value
 * PendingMenuRebuild as names joined by ';', and that Add, Remove and Clear change that stored
 * set.
 */
using rensaRen.Enums;
using rensaRen.Utils;
using Xunit;

namespace rensaRen.Tests
{
    public class PendingMenuRebuildTests : RegistryIsolation
    {
        [Fact]
        public void PendingProductsAreKeptInTheRegistry()
        {
            // The duplicate nanoCAD is stored once and Renga is dropped, leaving
            // "AutoCAD;nanoCAD".
            PendingMenuRebuild.Add(new[] { ProductFor.nanoCAD, ProductFor.Renga, ProductFor.AutoCAD, ProductFor.nanoCAD });

            Assert.Equal("AutoCAD;nanoCAD", RegistryUtils.GetValue("AutoUpdater", "PendingMenuRebuild"));
            Assert.True(PendingMenuRebuild.Get().SetEquals(new[] { ProductFor.AutoCAD, ProductFor.nanoCAD }));

            PendingMenuRebuild.Remove(ProductFor.AutoCAD);
            Assert.True(PendingMenuRebuild.Get().SetEquals(new[] { ProductFor.nanoCAD }));

            PendingMenuRebuild.Clear();
            Assert.Empty(PendingMenuRebuild.Get());
        }

        [Fact]
        public void UnknownStoredNamesAreIgnored()
        {
            // Blank, unknown and Renga entries are skipped and the repeated Revit is read once.
            RegistryUtils.SetValue("AutoUpdater", "PendingMenuRebuild", "Revit; ;Junk;Renga;Revit");

            Assert.True(PendingMenuRebuild.Get().SetEquals(new[] { ProductFor.Revit }));
        }
    }
}
