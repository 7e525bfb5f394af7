using System;
using Xunit;

namespace rensaRen.Tests
{
    public class UpdaterHelpersTests
    {
        [Fact]
        public void OnlyMajorOrMinorVersionBumpIsImportant()
        {
            // A major bump from 1.9.9 to 2.0.0 and a minor bump from 1.2.9 to 1.3.0 both count as
            // important.
            Assert.True(new Version(2, 0, 0).IsImportantUpdate(new Version(1, 9, 9)));
            Assert.True(new Version(1, 3, 0).IsImportantUpdate(new Version(1, 2, 9)));
            // A build-only bump from 1.2.9 to 1.2.10 is not important, and neither is comparing
            // against a null previous version.
            Assert.False(new Version(1, 2, 10).IsImportantUpdate(new Version(1, 2, 9)));
            Assert.False(new Version(1, 2, 10).IsImportantUpdate(null));
        }
    }
}
