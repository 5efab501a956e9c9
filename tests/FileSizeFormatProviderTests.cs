/*
 * Checks that FileSizeFormatProvider renders "fs" arguments in the largest unit that fits, while
 * other specifiers such as N0 format as usual.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace JottiQ.Tests
{
    public class FileSizeFormatProviderTests
    {
        [Fact]
        public void SizesTakeTheLargestUnitThatFitsAndOtherFormatsStayAsUsual()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            string text = string.Format(new FileSizeFormatProvider(), "{0:fs}|{1:fs}|{2:fs}|{3:fs}|{4:N0}",
                512L, 1536L, 20L * 1024 * 1024, 3L * 1024 * 1024 * 1024 * 1024, 1234567);

            // 1536 / 1024 gives "1.5 KB", and 3 × 1024⁴ bytes come out as "3072 GB", so GB is the
            // top unit.
            Assert.Equal("512 B|1.5 KB|20 MB|3072 GB|1,234,567", text);
        }
    }
}
