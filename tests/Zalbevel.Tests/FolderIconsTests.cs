using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace Zalbevel.Tests
{
    public class FolderIconsTests
    {
        [Fact]
        public void TheLinkCheckReadsTheReparseTagWhereFindFirstFileWritesIt()
        {
            // WIN32_FIND_DATAW: attributes, three FILETIMEs, size high and low, then dwReserved0
            // at byte 36; the whole struct is 592 bytes.
            var t = typeof(FolderIcons).GetNestedType("WIN32_FIND_DATA", BindingFlags.NonPublic);
            Assert.Equal(36, (int)Marshal.OffsetOf(t, "reserved0"));
            Assert.Equal(592, Marshal.SizeOf(t));
        }
    }
}
