/*
 * Checks Packet parsing and answer building. Items are $-separated KEY=VALUE, an item without "="
 * is passed over, PRMS reaches Data unaltered, and a non-numeric SEQ gives 0. Errors are written
 * as the code, a tab, then the message.
 */
using DrataNor.ExECM;
using Xunit;

namespace ExECM.Tests
{
    public class PacketTests
    {
        [Fact]
        public void ParsesItemsAndMakesTheAnswer()
        {
            Packet p = Packet.createRecvPacket("MODE=FUNC$SEQ=7$NAME=download$junk$PRMS=a.zip?x=1");
            Assert.Equal("FUNC", p.Mode);
            Assert.Equal(7, p.Seq);
            Assert.Equal("download", p.Name);
            Assert.Equal("a.zip?x=1", p.Data);

            Assert.Equal(0, Packet.createRecvPacket("MODE=CONNECT$SEQ=x").Seq);
            Assert.Equal("MODE=FUNC_ACK$SEQ=7$RESULT=r", Packet.createSendPacket("FUNC_ACK", 7, "r").makePacket());
            Assert.Equal("MODE=ERROR$SEQ=3$RESULT=99\tbad", Packet.createSendPacketError(3, Packet.ERROR_UNKNOWN, "bad").makePacket());
        }
    }
}
