/*
 * Checks how IniReader reads settings.ini. Each case writes one line under the section and reads
 * one value through a new IniReader. Of event ids 4 to 9 from the Systemwalker OpsMgr Connector
 * source, only the expected id may rise, by one, and none may rise when the case gives 0.
 */
using System.Linq;
using Moms_OpsMgr;
using Xunit;

namespace Tests
{
    /// <summary>settings.ini as Monitoring.start reads it through IniReader.</summary>
    public class IniReaderTests
    {
        public IniReaderTests()
        {
            TestEnvironment.Ensure();
        }

        static int[] Events()
        {
            // Range(4, 6) gives ids 4 to 9, each kept at index id - 4.
            return Enumerable.Range(4, 6).Select(id => TestEnvironment.Events("Systemwalker OpsMgr Connector", id)).ToArray();
        }

        static void AssertRead(System.Func<IniReader, int> read, string line, int expected, int eventId)
        {
            TestEnvironment.WriteSettings(line);
            int[] before = Events();

            Assert.Equal(expected, read(new IniReader()));

            int[] after = Events();
            for (int id = 4; id <= 9; id++)
            {
                Assert.Equal(before[id - 4] + (id == eventId ? 1 : 0), after[id - 4]);
            }
        }

        /// <summary>
        /// A missing key falls back to 5000 with no event. 05000 yields 5000 with event 4, 5s falls
        /// back with event 5, and 1000 or 30000 fall back with event 6 while 29999 is read.
        /// </summary>
        [Theory]
        [InlineData("PoolingInterval=29999", 29999, 0)]
        [InlineData("Language=1", 5000, 0)]
        [InlineData("PoolingInterval=05000", 5000, 4)]
        [InlineData("PoolingInterval=5s", 5000, 5)]
        [InlineData("PoolingInterval=1000", 5000, 6)]
        [InlineData("PoolingInterval=30000", 5000, 6)]
        public void PoolingIntervalIsReadOrFallsBackWithItsEvent(string line, int expected, int eventId)
        {
            AssertRead(reader => reader.readPoolingInterval(), line, expected, eventId);
        }

        /// <summary>
        /// Language falls back to 2: with event 7 for 01, 8 for J, 9 for 3, and no event when the
        /// key is missing.
        /// </summary>
        [Theory]
        [InlineData("Language=1", 1, 0)]
        [InlineData("PoolingInterval=2000", 2, 0)]
        [InlineData("Language=01", 2, 7)]
        [InlineData("Language=J", 2, 8)]
        [InlineData("Language=3", 2, 9)]
        public void LanguageIsReadOrFallsBackWithItsEvent(string line, int expected, int eventId)
        {
            AssertRead(reader => reader.readLanguage(), line, expected, eventId);
        }
    }
}
