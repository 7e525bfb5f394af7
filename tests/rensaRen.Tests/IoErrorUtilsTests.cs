/*
 * Tests that IoErrorUtils tells disk full and file in use apart by the Win32 code in an
 * IOException's HResult, searching inner exceptions too.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using rensaRen.Utils;
using Xunit;

namespace rensaRen.Tests
{
    public class IoErrorUtilsTests
    {
        // Windows HRESULTs: FACILITY_WIN32 (0x8007xxxx) with ERROR_DISK_FULL (112) and ERROR_SHARING_VIOLATION (32).
        private const int DiskFull = unchecked((int)0x80070070);
        private const int SharingViolation = unchecked((int)0x80070020);

        [Fact]
        public void Win32CodeOfAnIoErrorInTheChainDecidesTheKind()
        {
            // The IOException is the inner exception, so the check looks down the chain.
            var diskFull = new InvalidOperationException("save failed", new IOException("disk full", DiskFull));

            Assert.True(IoErrorUtils.IsDiskFull(diskFull));
            Assert.False(IoErrorUtils.IsFileInUse(diskFull));
            Assert.True(IoErrorUtils.IsFileInUse(new IOException("in use", SharingViolation)));
            // Same low code 0x70 but facility 4 instead of 7, so it is not disk full.
            Assert.False(IoErrorUtils.IsDiskFull(new IOException("other facility", unchecked((int)0x80040070))));
            // The disk-full HResult on an ExternalException that is not an IOException does not
            // count.
            Assert.False(IoErrorUtils.IsDiskFull(new ExternalException("not an I/O error", DiskFull)));
        }
    }
}
