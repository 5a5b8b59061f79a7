/*
 * Checks that Clear resets CorrectionDate to an empty string, not null.
 */
using Xunit;

namespace WindPro_WR3_DataLog_DL.Tests
{
    public class LogDataPacketTests
    {
        [Fact]
        public void ClearEmptiesTheCorrectionDate()
        {
            LogDataPacket packet = new LogDataPacket { CorrectionDate = "21/02/01 09:33" };
            packet.Clear();
            Assert.Equal("", packet.CorrectionDate);
        }
    }
}
