using System;
using Xunit;

namespace rensaRen.Tests
{
    public class VersionUtilsTests : RegistryIsolation
    {
        [Fact]
        public void ExtGeneralFilesVersionIsKeptInTheRegistry()
        {
            Assert.Null(VersionUtils.GetExtGeneralFilesVersion());

            VersionUtils.SetExtGeneralFilesVersion(new Version(1, 2, 3, 4));

            Assert.Equal(new Version(1, 2, 3, 4), VersionUtils.GetExtGeneralFilesVersion());
        }
    }
}
