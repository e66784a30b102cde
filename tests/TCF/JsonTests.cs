/*
 * Checks the protocol's JSON encoding of value sequences, each value ended by a zero byte, and how
 * a parsed object feeds a register context.
 */
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Xunit;

namespace Tests.TCF
{
    public class JsonTests
    {
        [Fact]
        public void StringsWithControlCharactersAndQuotesRoundTrip()
        {
            string s = "a\r\nb\t\"q\" \\ \0z\u0003\u00e9";
            byte[] bytes = JSON.ToJSONSequence(new object[] { s });
            // NUL is escaped because a zero byte ends each value, while the control byte 3 and é
            // go out unescaped.
            Assert.Equal("\"a\\r\\nb\\t\\\"q\\\" \\\\ \\u0000z\u0003\u00e9\"\0", System.Text.Encoding.UTF8.GetString(bytes));
            Assert.Equal(s, JSON.ParseSequence(bytes)[0]);
        }

        [Fact]
        public void SixtyFourBitIntegersKeepEveryDigit()
        {
            object[] values = { 123456789012345678L, long.MinValue, ulong.MaxValue, 7, uint.MaxValue };
            byte[] bytes = JSON.ToJSONSequence(values);
            Assert.Equal("123456789012345678\0-9223372036854775808\018446744073709551615\07\04294967295\0",
                System.Text.Encoding.UTF8.GetString(bytes));
            // Integers come back as long, and ulong.MaxValue, which long cannot hold, comes back
            // as ulong. uint.MaxValue is only checked on the way out.
            object[] back = JSON.ParseSequence(bytes);
            Assert.Equal(123456789012345678L, back[0]);
            Assert.Equal(long.MinValue, back[1]);
            Assert.Equal(ulong.MaxValue, back[2]);
            Assert.Equal(7L, back[3]);
        }

        [Fact]
        public void RegisterContextReadsItsListsAsParsed()
        {
            var props = (Dictionary<string, object>)new JSON().ParseOne("{\"ID\":\"r0\",\"Bits\":[0,1,7],\"CanSearch\":[\"Value\"]}");
            var context = new RegistersContext(null, null, props);

            // The bit numbers are read back as ints and the search kinds as strings from the
            // parsed lists.
            Assert.Equal(new List<int> { 0, 1, 7 }, context.GetBitNumbers());
            Assert.Equal(new List<string> { "Value" }, context.CanSearch());
        }
    }
}
