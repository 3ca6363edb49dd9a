/*
 * Checks name translation from mapping files. The shipped modules.conf must give its one device,
 * its channels and their module and channel addresses. Small files written per test exercise
 * quoting and each parse or mapping error. Those errors are raised through
 * Module_UserInterface.Init and must end the script with the expected message.
 */
using System;
using System.IO;
using System.Linq;
using ModuleLibrary;
using Xunit;

namespace Testing_UserInterface.Tests
{
    public class MappingTests : TestBase
    {
        [Fact]
        public void ShippedMappingFileGivesAddressesDevicesAndModuleCount()
        {
            StartTextLog(false);
            NameTranslator names = new NameTranslator(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "modules.conf"), "userInterface", 6, false, false);

            Assert.Equal(new[] { "HBUIEMULATOR0" }, names.GetDeviceNames());
            Assert.Equal(new[] { "B1", "B2", "B3", "RING" }, names.GetDeviceChannelNames("HBUIEMULATOR0"));
            // Every channel of the emulator device sits on module 0; buttons B1 to B3 take channel
            // addresses 1 to 3, and RING takes 0.
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, new[] { "B1", "B2", "B3", "RING" }.Select(c => names.GetDeviceChannelModuleAddr("HBUIEMULATOR0", c)));
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, new[] { "B1", "B2", "B3", "RING" }.Select(c => names.GetDeviceChannelAddr("HBUIEMULATOR0", c)));
            Assert.Equal(1, names.GetModulesCount());
        }

        [Fact]
        public void QuotedParameterEndsAtItsClosingQuote()
        {
            StartTextLog(false);
            // The quoted module address "0" is read up to its closing quote, which leaves 1 as the
            // channel address and cfg as the config string.
            NameTranslator names = new NameTranslator(WriteMapping("Family userInterface\nDevice D\nB1 \"0\" 1 cfg\nEndDevice\nEndFamily\n"), "userInterface", 6, false, true);

            Assert.Equal(1, names.GetDeviceChannelAddr("D", "B1"));
            Assert.Equal("cfg", names.GetDeviceChannelConfigStr("D", "B1"));
        }

        [Theory]
        [InlineData("Family userInterface\nDevice D\nB1 0 1\nEndDevice\n", "<ConfigFileParser> Unexpected end of file: (row=3)!")]
        [InlineData("Family userInterface\nDevice D\nB1 0\nEndDevice\nEndFamily\n", "<ConfigFileParser> Element have to has two or three parameters: (row=2)!")]
        [InlineData("Family userInterface\nDevice D\nB1 0 1\nB1 0 2\nEndDevice\nEndFamily\n", "<ConfigFileParser> Element name duplicity: (row=4)!")]
        [InlineData("Family userInterface\nDevice D\nB-1 0 1\nEndDevice\nEndFamily\n", "<ConfigFileParser> Element name is not alphanumeric: (row=2)!")]
        [InlineData("Family userInterface\nDevice D\nB1 0 6\nEndDevice\nEndFamily\n", "<NameTranslator> Channel address out of bounds. Device 'D', Channel 'B1'.")]
        [InlineData("Family userInterface\nDevice D\nB1 0 1\nB2 0 1\nEndDevice\nEndFamily\n", "<NameTranslator> Multiple definitions of same channel is not allowed. Device 'D', Channel 'B2'.")]
        [InlineData("Family other\nDevice D\nB1 0 1\nEndDevice\nEndFamily\n", "<NameTranslator> Desired section 'userInterface' not found.")]
        [InlineData("Family userInterface\nDevice D\nB1 x 1\nEndDevice\nEndFamily\n", "<NameTranslator> CreateMappingTables: ")]
        public void MappingFileErrorEndsTheScriptWithItsMessage(string mapping, string message)
        {
            StartTextLog(false);
            AssertEndsScript(message, () => Module_UserInterface.Init(WriteMapping(mapping)));
        }
    }
}
