using System;
using System.IO;
using DataProtocol;
using DataProtocol.Parser;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using UpdaterFacade.Resource;
using UpdaterFacade.Updater;

namespace UpdaterFacade.Factory
{
    /// <summary>
    /// Builds the UpdaterHolder of a procedure. Every file is checked and parsed here, so that its
    /// error shows on the page before the update starts: a missing file throws
    /// FileNotFoundException, a file that cannot be parsed ParseFileException, each with the
    /// E_ExceptionFiles name of its box as FileName.
    /// </summary>
    public class UpdateProcedureFactory
    {
        private const int EepromValueBytes = 1;
        private const int FlashValueBytes = 4;

        /// <summary>
        /// Loads the data to write or verify. The verify maps are optional.
        /// </summary>
        public UpdaterHolder loadProcedureDataFromFiles(UpdateProcedure procedure, CLogger logger, string swFile, string eepromFile,
                                                        string verifyFile, string flashFile, string verifyFlashFile, FlashBank flashBank)
        {
            var holder = new UpdaterHolder(procedure, logger);
            holder.ChosenFlashBank = flashBank;
            if (procedure.UpdateType.HasFlag(E_UpdateType.SW))
            {
                holder.SWImage = Load(swFile, E_ExceptionFiles.SW_File, CSRecordImage.Read);
            }
            if (procedure.UpdateType.HasFlag(E_UpdateType.EEPROM))
            {
                holder.EepromData = Load(eepromFile, E_ExceptionFiles.EEPROM_File, f => CXlsxDataFile.ReadData(f, EepromValueBytes));
                if (!string.IsNullOrWhiteSpace(verifyFile))
                {
                    holder.EepromMap = Load(verifyFile, E_ExceptionFiles.VERIFY_EEPROM_File, CXlsxDataFile.ReadMap);
                }
            }
            if (procedure.UpdateType.HasFlag(E_UpdateType.Flash))
            {
                holder.FlashData = Load(flashFile, E_ExceptionFiles.FLASH_File, f => CXlsxDataFile.ReadData(f, FlashValueBytes));
                if (!string.IsNullOrWhiteSpace(verifyFlashFile))
                {
                    holder.FlashMap = Load(verifyFlashFile, E_ExceptionFiles.VERIFY_FLASH_File, CXlsxDataFile.ReadMap);
                }
            }
            return holder;
        }

        /// <summary>
        /// Loads a download into the EEPROM and flash files over the ranges of the verify maps.
        /// </summary>
        public UpdaterHolder loadProcedureForDownloadFromFiles(UpdateProcedure procedure, CLogger logger, string verifyFile, string eepromFile,
                                                               string verifyFlashFile, string flashFile)
        {
            var holder = new UpdaterHolder(procedure, logger);
            holder.EepromFile = eepromFile;
            holder.FlashFile = flashFile;
            if (procedure.UpdateType.HasFlag(E_UpdateType.EEPROM))
            {
                holder.EepromMap = Load(verifyFile, E_ExceptionFiles.VERIFY_EEPROM_File, CXlsxDataFile.ReadMap);
            }
            if (procedure.UpdateType.HasFlag(E_UpdateType.Flash))
            {
                holder.FlashMap = Load(verifyFlashFile, E_ExceptionFiles.VERIFY_FLASH_File, CXlsxDataFile.ReadMap);
            }
            return holder;
        }

        /// <summary>
        /// Loads a download into the EEPROM and flash files over the database's maps of the
        /// board's software ID. A software ID without a map throws FileNotFoundException for the
        /// verify map box.
        /// </summary>
        public UpdaterHolder loadProcedureForDownloadFromDatabase(UpdateProcedure procedure, CLogger logger, string softwareID,
                                                                  string eepromFile, bool eeprom, string flashFile, bool flash)
        {
            var holder = new UpdaterHolder(procedure, logger);
            holder.EepromFile = eepromFile;
            holder.FlashFile = flashFile;
            if (eeprom)
            {
                holder.EepromMap = DatabaseMap(GlobalObjects.dbReader.getEepromMapIDFromSoftwareID(softwareID), E_ExceptionFiles.VERIFY_EEPROM_File);
            }
            if (flash)
            {
                holder.FlashMap = DatabaseMap(GlobalObjects.dbReader.getFlashMapIDFromSoftwareID(softwareID), E_ExceptionFiles.VERIFY_FLASH_File);
            }
            return holder;
        }

        /// <summary>
        /// Loads a procedure of the database. In BackupMode the EEPROM step first downloads the
        /// board's EEPROM into a file of the Backup folder.
        /// </summary>
        public UpdaterHolder loadProcedureFromDatabase(UpdateProcedure procedure, CLogger logger)
        {
            UpdaterHolder holder = loadProcedureDataFromFiles(procedure, logger, procedure.SWFile, procedure.EepromFile, "",
                                                              procedure.FlashFile, "", (FlashBank)procedure.FlashBank);
            if (GlobalObjects.BackupMode)
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup");
                Directory.CreateDirectory(folder);
                holder.BackupFile = Path.Combine(folder, string.Format("EEPROM_{0}_{1:yyyyMMdd_HHmmss}.xlsx", procedure.ProcedureIndex, DateTime.Now));
            }
            return holder;
        }

        private static uint[][] DatabaseMap(string mapID, E_ExceptionFiles box)
        {
            uint[][] map = GlobalObjects.dbReader.GetMap(mapID);
            if (map == null)
            {
                throw new FileNotFoundException(Strings.ENG_FileNotFound, box.ToString());
            }
            return map;
        }

        private static T Load<T>(string fileName, E_ExceptionFiles box, Func<string, T> parse)
        {
            if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
            {
                throw new FileNotFoundException(Strings.ENG_FileNotFound, box.ToString());
            }
            try
            {
                return parse(fileName);
            }
            catch (FormatException ex)
            {
                throw new ParseFileException(ex.Message, box.ToString(), ex);
            }
        }
    }
}
