using System.IO;
using rensaRen.Models;
using rensaRen.Updaters.UpdateItems;
using Xunit;

namespace rensaRen.Tests
{
    public class UpdateItemsDataTests
    {
        [Fact]
        public void PostponedItemsStayPendingWithoutData()
        {
            var data = new UpdateItemsData();
            var downloaded = new AppUpdateItem { InstallationFileName = "Data_1.0.mpif", Stream = new MemoryStream(new byte[] { 1 }) };
            data.Add(new AppUpdateItem { InstallationFileName = "DwgBase_1.0.mpif", Stream = new MemoryStream(new byte[] { 1 }), IsInstalled = true });
            data.Add(new AppUpdateItem { InstallationFileName = "ExtDlls_1.0.mpif", Stream = new MemoryStream() });
            data.Add(downloaded);

            Assert.True(data.HasUpdatesToInstall());

            data.ReleaseStreams();

            Assert.False(data.HasUpdatesToInstall());
            Assert.Equal(3, data.UpdateItems.Count);
            Assert.False(downloaded.HasStream());
        }
    }
}
