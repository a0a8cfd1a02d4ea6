/*
 * Runs whole update procedures through UpdateProcedureFactory and UpdaterHolder against simulated
 * boards, then checks board memory, written files and log text. The factory builds a holder from
 * files picked on the engineering page, from the database, or for a download into a file.
 * holder.Run then drives the board and returns false when a step failed. GlobalObjects holds the
 * loaded database and the powerOffOn, eepromInitialization and BackupMode switches, so the
 * constructor reloads and resets them before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Boards;
using DataProtocol.Parser;
using UpdaterFacade;
using UpdaterFacade.Factory;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using UpdaterFacade.Updater;
using Xunit;

namespace UpdaterTests
{
    /// <summary>
    /// The facade as the program's pages use it, on the shipped database. GlobalObjects is shared,
    /// so these tests stay in one class.
    /// </summary>
    public class FacadeTests
    {
        /// <summary>
        /// Collects everything the procedures log, so tests can search log.Text for expected lines.
        /// </summary>
        private readonly LogCapture log = new LogCapture();
        private readonly UpdateProcedureFactory factory = new UpdateProcedureFactory();

        public FacadeTests()
        {
            // xUnit builds a new instance of the class for each test, so this runs before every
            // test and undoes switches that an earlier test set.
            GlobalObjects.LoadDatabase(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "Database.xml"));
            GlobalObjects.powerOffOn = false;
            GlobalObjects.eepromInitialization = false;
            GlobalObjects.BackupMode = false;
        }

        /// <summary>
        /// A procedure as the engineering page puts it together.
        /// </summary>
        private static UpdateProcedure Engineering(E_UpdateType updateType, EProtocolType sw, EProtocolType eeprom, EProtocolType flash)
        {
            return new UpdateProcedure("engineering", 0, 0, 0, "***", "***", "***", "***", "***", "", false, "TMP91", false,
                                       updateType, sw, eeprom, flash, sw == EProtocolType.PGG12B068_APP, true, "", false);
        }

        private static string DataFile(SortedDictionary<uint, uint> data, int valueBytes)
        {
            // Writes the address-to-value pairs into a fresh .xlsx with valueBytes bytes per value
            // and returns its path, ready to pass as a data file.
            string file = TestFiles.TempFile(".xlsx");
            CXlsxDataFile.WriteData(file, data, valueBytes);
            return file;
        }

        [Fact]
        public void EngineeringFilesUpdateSoftwareEepromAndFlash()
        {
            var board = new RamMonitorBoard(0x0A21, 0, new byte[10], true);
            byte[] software = TestFiles.Pattern(0x30, 1);
            var eeprom = new SortedDictionary<uint, uint> { { 0x20, 0x11 }, { 0x21, 0x22 } };
            var flash = new SortedDictionary<uint, uint> { { 0x8, 0xCAFE0001 } };
            UpdateProcedure procedure = Engineering(E_UpdateType.SW | E_UpdateType.EEPROM | E_UpdateType.Flash,
                                                    EProtocolType.PGG12B068_APP, EProtocolType.PGG12B068_EEPROM, EProtocolType.Flash);
            // The software bytes go in as an S-record at 0x1000, the EEPROM file holds one-byte
            // values and the flash file holds four-byte values. FlashBank.Bank2 selects the second
            // bank.
            UpdaterHolder holder = factory.loadProcedureDataFromFiles(procedure, log.Logger, TestFiles.SRecord(0x1000, software),
                DataFile(eeprom, 1), "", DataFile(flash, 4), "", FlashBank.Bank2);
            // With powerOffOn set, the run calls PowerOffOnQuestion, and asked records that the
            // call happened.
            GlobalObjects.powerOffOn = true;
            bool asked = false;
            holder.PowerOffOnQuestion = () => asked = true;

            Assert.True(holder.Run(board));
            Assert.True(asked);
            // The holder closes the board again once the run is over.
            Assert.False(board.IsOpen());
            // The PGG12B068_APP software lands in board RAM at the S-record's address, 0x1000.
            Assert.Equal(software, board.Ram.Skip(0x1000).Take(software.Length));
            Assert.Equal(new byte[] { 0x11, 0x22 }, board.Eeprom.Skip(0x20).Take(2));
            // The four-byte value 0xCAFE0001 lands low byte first at offset 8 of FlashBanks[1],
            // the second bank, giving 01 00 FE CA.
            Assert.Equal(new byte[] { 0x01, 0x00, 0xFE, 0xCA }, board.FlashBanks[1].Skip(8).Take(4));
        }

        [Fact]
        public void DownloadFromTheDatabaseWritesTheMappedEeprom()
        {
            var board = new RamMonitorBoard(0x0A21, 0, new byte[10]);
            // Fills the EEPROM with a known pattern, so each downloaded value can be matched to
            // its address.
            TestFiles.Pattern(0x200, 2).CopyTo(board.Eeprom, 0);
            string file = TestFiles.TempFile(".xlsx");
            // The software ID "0A21" selects the EEPROM map in the database. The file is where the
            // download goes, not a source.
            UpdaterHolder holder = factory.loadProcedureForDownloadFromDatabase(
                Engineering(E_UpdateType.EEPROM, EProtocolType.None, EProtocolType.RamMonitorU, EProtocolType.None),
                log.Logger, "0A21", file, true, "", false);
            holder.ChosenEepromMode = EepromMode.Download;

            Assert.True(holder.Run(board));
            SortedDictionary<uint, uint> read = CXlsxDataFile.ReadData(file, 1);
            // The map for 0A21 covers 0x00 to 0x1F and 0x100 to 0x107. So exactly those 0x20 + 8 =
            // 40 addresses come back in order, each with the byte the board holds there.
            Assert.Equal(Enumerable.Range(0, 0x20).Concat(Enumerable.Range(0x100, 8)).Select(a => (uint)a), read.Keys);
            Assert.All(read, d => Assert.Equal(board.Eeprom[d.Key], d.Value));
        }

        [Fact]
        public void ADatabaseProcedureLoadsAndRuns()
        {
            // Procedure 1 comes from the shipped database, and loadProcedureFromDatabase takes its
            // data from there. After the run the first 0x60 flash bytes must read i * 7 + 3, that
            // is 3, 10, 17 and so on.
            UpdateProcedure procedure = GlobalObjects.dbReader.GetProcedures().Single(p => p.ProcedureIndex == 1);
            var board = new ToshibaBoard(0x10000, 0x4000);
            UpdaterHolder holder = factory.loadProcedureFromDatabase(procedure, log.Logger);

            Assert.True(holder.Run(board));
            Assert.Equal(Enumerable.Range(0, 0x60).Select(i => (byte)(i * 7 + 3)), board.Flash.Take(0x60));
            // The log line shows that the run compared the device checksum against the file's.
            Assert.Contains("Checksum of the device", log.Text);
            // The database's additional installer info for procedure 1 is the path of an existing
            // file.
            Assert.True(File.Exists(GlobalObjects.dbReader.GetAdditionalInstallerInfo(1)));
        }

        [Fact]
        public void BackupModeSavesTheEepromBeforeItIsWritten()
        {
            var board = new RamMonitorBoard(0x0A21, 0, new byte[10]);
            board.Eeprom[0] = 0x33;
            // The board's EEPROM starts with 0x33 at address 0, and the procedure's data file
            // writes 0x44 there.
            var procedure = new UpdateProcedure("backup", 7, 3, 1, "", "0A21", "", DataFile(new SortedDictionary<uint, uint> { { 0, 0x44 } }, 1),
                                                "", "", false, "TMP91", false, E_UpdateType.EEPROM, EProtocolType.None,
                                                EProtocolType.RamMonitorShortA, EProtocolType.None, false, false, "", false);
            // With BackupMode on, the run saves the EEPROM into a Backup folder next to the
            // program before it writes.
            GlobalObjects.BackupMode = true;
            UpdaterHolder holder = factory.loadProcedureFromDatabase(procedure, log.Logger);

            Assert.True(holder.Run(board));
            Assert.Equal(0x44, board.Eeprom[0]);
            // Backup names start with EEPROM_7_, matching the 7 given to the procedure. The newest
            // file is picked because earlier runs can leave others in the folder.
            string backup = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup"), "EEPROM_7_*.xlsx")
                .OrderBy(File.GetLastWriteTimeUtc).Last();
            // The backup holds the old byte 0x33 at address 0, which shows it was read before the
            // write.
            Assert.Equal(new SortedDictionary<uint, uint> { { 0, 0x33 } }, CXlsxDataFile.ReadData(backup, 1));
            File.Delete(backup);
        }

        [Fact]
        public void MissingAndBadFilesNameTheirBox()
        {
            UpdateProcedure procedure = Engineering(E_UpdateType.SW | E_UpdateType.EEPROM, EProtocolType.Toshiba, EProtocolType.RamMonitorU, EProtocolType.None);
            string software = TestFiles.SRecord(0x10000, new byte[] { 1 });
            string badEeprom = TestFiles.TempFile(".xlsx");
            File.WriteAllText(badEeprom, "no workbook");

            // The exception's FileName holds the name of the input box, not a path: SW_File for a
            // software file that doesn't exist.
            var missing = Assert.Throws<FileNotFoundException>(() => factory.loadProcedureDataFromFiles(procedure, log.Logger, "nothing.s19", "", "", "", "", FlashBank.Bank1));
            Assert.Equal("SW_File", missing.FileName);
            // An .xlsx that holds plain text comes back as a ParseFileException naming
            // EEPROM_File.
            var bad = Assert.Throws<ParseFileException>(() => factory.loadProcedureDataFromFiles(procedure, log.Logger, software, badEeprom, "", "", "", FlashBank.Bank1));
            Assert.Equal("EEPROM_File", bad.FileName);
            // No EEPROM map is found for software ID FFFF, so the download names the map box,
            // VERIFY_EEPROM_File.
            var noMap = Assert.Throws<FileNotFoundException>(() => factory.loadProcedureForDownloadFromDatabase(procedure, log.Logger, "FFFF", "e.xlsx", true, "", false));
            Assert.Equal("VERIFY_EEPROM_File", noMap.FileName);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AFailedStepStopsTheRunOnlyWhenFallThroughIsDisabled(bool fallThroughDisabled)
        {
            // The RAM monitor does not answer the Toshiba boot protocol, so the software step fails.
            var board = new RamMonitorBoard(0x0A21, 0, new byte[10]);
            UpdateProcedure procedure = Engineering(E_UpdateType.SW | E_UpdateType.EEPROM, EProtocolType.Toshiba, EProtocolType.RamMonitorShortA, EProtocolType.None);
            UpdaterHolder holder = factory.loadProcedureDataFromFiles(procedure, log.Logger, TestFiles.SRecord(0x10000, new byte[] { 1 }),
                DataFile(new SortedDictionary<uint, uint> { { 0, 0x5A } }, 1), "", "", "", FlashBank.Bank1);
            // The software step fails either way. With FallThroughDisabled the run stops and the
            // EEPROM keeps its erased 0xFF. Otherwise the EEPROM step still runs and writes 0x5A.
            // Run returns false in both cases, and the log lists the failed step.
            holder.FallThroughDisabled = fallThroughDisabled;

            Assert.False(holder.Run(board));
            Assert.Equal(fallThroughDisabled ? 0xFF : 0x5A, board.Eeprom[0]);
            Assert.Contains("Failed steps: SW", log.Text);
        }

        [Fact]
        public void TheDatabaseAnswersTheEngineeringPage()
        {
            DatabaseReader db = GlobalObjects.dbReader;
            Assert.Equal(new[] { "TMP91", "SH7046" }, db.getAllProcessors());
            Assert.Equal(4, db.getAllEepromProtocols().Count);
            Assert.Equal(new[] { "TMP91" }, db.getAllFlashProcessors());
            Assert.Equal(3, db.getAllFlashBanks().Count);
            Assert.Equal("Renesas SH7046", db.GetSWProtocolFromCPU("SH7046"));
            // protocolMapping keys join a prefix and a database ID, such as "SW_" plus the ID
            // found for SH7046, or "EEP_4".
            Assert.Equal(EProtocolType.RenesasSH7046, GlobalObjects.protocolMapping["SW_" + db.GetSWProtocolIDFromCPU("SH7046")]);
            Assert.Equal(EProtocolType.PGG12B068_EEPROM, GlobalObjects.protocolMapping["EEP_4"]);
            Assert.Equal(new List<FlashBank> { FlashBank.Bank1, FlashBank.Bank2 }, db.getFlashBanksFromCPU("TMP91"));
            Assert.Equal("1", db.getEepromMapIDFromSoftwareID("0A21"));
            Assert.Equal("", db.getFlashMapIDFromSoftwareID("FFFF"));
            // Get_EEP_Protocol_ID turns 2 into 0 and throws KeyNotFoundException for a number it
            // doesn't know, such as 99.
            Assert.Equal(0, GlobalObjects.Get_EEP_Protocol_ID(2));
            Assert.Throws<KeyNotFoundException>(() => GlobalObjects.Get_EEP_Protocol_ID(99));
        }
    }
}
