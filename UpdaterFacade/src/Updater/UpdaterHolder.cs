using System;
using System.Collections.Generic;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Updater;
using UpdaterFacade.Model;

namespace UpdaterFacade.Updater
{
    /// <summary>
    /// A loaded update: the procedure, its data and the chosen modes. Run orders its steps and
    /// hands each to the updater of its protocol.
    /// </summary>
    public class UpdaterHolder
    {
        private readonly CLogger logger;
        private readonly UpdateProcedure procedure;

        /// <summary>
        /// Stops the run at the first step that fails.
        /// </summary>
        public bool FallThroughDisabled { get; set; }

        public EepromMode ChosenEepromMode { get; set; }
        public FlashMode ChosenFlashMode { get; set; }
        public FlashBank ChosenFlashBank { get; set; }

        /// <summary>
        /// Asks the user to switch the board off and on; false cancels the EEPROM step.
        /// </summary>
        public Func<bool> PowerOffOnQuestion { get; set; }

        internal CSRecordImage SWImage { get; set; }
        internal SortedDictionary<uint, uint> EepromData { get; set; }
        internal uint[][] EepromMap { get; set; }
        internal SortedDictionary<uint, uint> FlashData { get; set; }
        internal uint[][] FlashMap { get; set; }

        /// <summary>
        /// The files a download writes.
        /// </summary>
        internal string EepromFile { get; set; }
        internal string FlashFile { get; set; }

        /// <summary>
        /// Where the EEPROM is saved before it is written; null for no backup.
        /// </summary>
        internal string BackupFile { get; set; }

        public UpdaterHolder(UpdateProcedure procedure, CLogger logger)
        {
            this.procedure = procedure;
            this.logger = logger;
            ChosenEepromMode = EepromMode.Write;
            ChosenFlashMode = FlashMode.Write;
            ChosenFlashBank = FlashBank.Bank1;
        }

        /// <summary>
        /// Runs the steps of the update type in the order SW, EEPROM, flash over the given
        /// communication and closes it at the end. Without FallThroughDisabled a failed step does
        /// not stop the later ones, and every failure is reported at the end.
        /// </summary>
        /// <returns>True when every step succeeded.</returns>
        public bool Run(ICommunication communication)
        {
            var failed = new List<E_UpdateType>();
            foreach (E_UpdateType step in new[] { E_UpdateType.SW, E_UpdateType.EEPROM, E_UpdateType.Flash })
            {
                if (procedure.UpdateType.HasFlag(step) && !RunStep(step, communication))
                {
                    failed.Add(step);
                    if (FallThroughDisabled)
                    {
                        break;
                    }
                }
            }
            if (communication.IsOpen())
            {
                communication.Close();
            }
            if (failed.Count > 0)
            {
                logger.Log(this, "UP_FailedSteps", string.Join(", ", failed));
            }
            return failed.Count == 0;
        }

        private bool RunStep(E_UpdateType step, ICommunication communication)
        {
            switch (step)
            {
                case E_UpdateType.SW:
                    return RunSoftware(communication);
                case E_UpdateType.EEPROM:
                    return RunEeprom(new CUpdaterEeprom(new CProtocolRamMonitorNordavia(communication, logger), logger));
                default:
                    return RunFlash(new CUpdaterFlash(new CProtocolRamMonitorNordavia(communication, logger), logger, (FLASH_BANK)ChosenFlashBank));
            }
        }

        private bool RunSoftware(ICommunication communication)
        {
            uint start, end;
            int pageSize;
            GlobalObjects.dbReader.GetFlashArea(procedure.CPU, out start, out end, out pageSize);
            switch (procedure.SWProtocol)
            {
                case EProtocolType.Toshiba:
                    return new CUpdaterToshiba(new CProtocolToshiba(communication, logger), logger).Update(SWImage, start, end, pageSize);
                case EProtocolType.RenesasSH7046:
                    return new CUpdaterRenesasSH7046(new CProtocolRenesasSH7046(communication, logger), logger)
                        .Update(SWImage, start, end, pageSize, GlobalObjects.dbReader.GetDeviceCode(procedure.CPU));
                case EProtocolType.PGG12B068_APP:
                    return new CUpdaterConfigurator(new CProtocolRamMonitorNordavia(communication, logger), logger).Update(SWImage);
                default:
                    logger.Log(this, "UP_NoProtocol", procedure.CPU);
                    return false;
            }
        }

        private bool RunEeprom(CUpdaterEeprom updater)
        {
            switch (ChosenEepromMode)
            {
                case EepromMode.Verify:
                    return updater.Verify(EepromData, EepromMap != null ? new MemoryMap(EepromMap) : updater.MapOf(EepromData));
                case EepromMode.Download:
                    return updater.Download(EepromFile, new MemoryMap(EepromMap));
                default:
                    if (BackupFile != null && !updater.Download(BackupFile, updater.MapOf(EepromData)))
                    {
                        return false;
                    }
                    return updater.Write(EepromData, Activation(procedure.EepromProtocol), GlobalObjects.eepromInitialization,
                                         GlobalObjects.powerOffOn ? PowerOffOnQuestion : null);
            }
        }

        private bool RunFlash(CUpdaterFlash updater)
        {
            switch (ChosenFlashMode)
            {
                case FlashMode.Verify:
                    return updater.Verify(FlashData, FlashMap != null ? new MemoryMap(FlashMap) : updater.MapOf(FlashData));
                case FlashMode.Download:
                    return updater.Download(FlashFile, new MemoryMap(FlashMap));
                default:
                    return updater.Write(FlashData);
            }
        }

        private static E_EEPROM_ACTIVATION Activation(EProtocolType protocol)
        {
            switch (protocol)
            {
                case EProtocolType.RamMonitorU:
                    return E_EEPROM_ACTIVATION.U_COMMAND;
                case EProtocolType.RamMonitorLongA:
                    return E_EEPROM_ACTIVATION.LONG_A;
                case EProtocolType.RamMonitorShortA:
                    return E_EEPROM_ACTIVATION.SHORT_A;
                default:
                    return E_EEPROM_ACTIVATION.NONE;
            }
        }
    }
}
