/*
 * Checks that ArgsParser turns command-line words into typed fields, and that it keeps its
 * defaults when the array is empty. The bare word "engineering" sets a flag and takes no value.
 * Each dash option takes the word after it, "1" and "0" become booleans, and numbers are parsed as
 * ints.
 */
using UpdaterApp.Helper;
using Xunit;

namespace UpdaterTests
{
    public class ArgsParserTests
    {
        /// <summary>
        /// The arguments of an exported batch file, plus the options it never writes; then the
        /// defaults when no argument is given.
        /// </summary>
        [Fact]
        public void ParsesTheOptionsAndKeepsTheDefaults()
        {
            var args = new ArgsParser(new[] { "engineering", "-cpu", "TMP91", "-cpu_flash", "TMP91", "-configurator", "1",
                "-eeprom_protocol", "4", "-software", "a.s28", "-eeprom", "e.xlsx", "-verifyMap", "m.xlsx", "-flash", "f.xlsx",
                "-verifyFlashMap", "fm.xlsx", "-init", "1", "-powerOffOn", "0", "-eeprom_mode", "3", "-flash_mode", "2",
                "-flash_bank", "2", "-procedure", "14" });

            // "engineering" takes no value of its own, so the words after it still pair up as
            // option and value, starting with -cpu TMP91.
            Assert.True(args.engineering);
            Assert.Equal("TMP91", args.cpu);
            Assert.Equal("TMP91", args.cpuFlash);
            Assert.True(args.Configurator);
            Assert.Equal(4, args.EepromProtocol);
            Assert.Equal("a.s28", args.softwareFile);
            Assert.Equal("e.xlsx", args.eepromFile);
            Assert.Equal("m.xlsx", args.verifyMapFile);
            Assert.Equal("f.xlsx", args.flashFile);
            Assert.Equal("fm.xlsx", args.verifyFlashMapFile);
            // "-init 1" ends up in initEeprom, and "-powerOffOn 0" gives false.
            Assert.True(args.initEeprom);
            Assert.False(args.powerOffOn);
            Assert.Equal(3, args.eepromMode);
            Assert.Equal(2, args.flashMode);
            Assert.Equal(2, args.flashBank);
            Assert.Equal(14, args.procedure);

            // With no words, procedure and EepromProtocol read -1 and the three modes read 1.
            // Configurator and cpu stay null rather than false or empty.
            var none = new ArgsParser(new string[0]);
            Assert.False(none.engineering);
            Assert.Equal(-1, none.procedure);
            Assert.Equal(-1, none.EepromProtocol);
            Assert.Equal(1, none.eepromMode);
            Assert.Equal(1, none.flashMode);
            Assert.Equal(1, none.flashBank);
            Assert.Null(none.Configurator);
            Assert.Null(none.cpu);
        }
    }
}
