namespace UpdaterFacade.Model
{
    /// <summary>
    /// An update: a procedure of the database, or what the engineering page put together. The
    /// flash protocol, Configurator, backup, verify map and forced arguments are not kept: the
    /// update follows UpdateType, SWProtocol and the options of GlobalObjects instead.
    /// </summary>
    public class UpdateProcedure
    {
        public string Description { get; private set; }
        public int ProcedureIndex { get; private set; }

        /// <summary>
        /// Position in the database's EEPROM protocol list, from 1; 0 for none.
        /// </summary>
        public int EepromProtocolID { get; private set; }

        public int FlashBank { get; private set; }
        public string Models { get; private set; }

        /// <summary>
        /// The software IDs of the boards the procedure fits, separated by spaces.
        /// </summary>
        public string References { get; private set; }

        public string SWFile { get; private set; }
        public string EepromFile { get; private set; }
        public string FlashFile { get; private set; }

        /// <summary>
        /// The document the procedures page opens for details.
        /// </summary>
        public string InstallerInfo { get; private set; }

        public bool EepromInitialization { get; private set; }
        public string CPU { get; private set; }
        public E_UpdateType UpdateType { get; private set; }
        public EProtocolType SWProtocol { get; private set; }
        public EProtocolType EepromProtocol { get; private set; }
        public bool PowerOffOn { get; private set; }

        public UpdateProcedure(string description, int procedureIndex, int eepromProtocolID, int flashBank, string models,
                               string references, string swFile, string eepromFile, string flashFile, string installerInfo,
                               bool eepromInitialization, string cpu, bool backup, E_UpdateType updateType, EProtocolType swProtocol,
                               EProtocolType eepromProtocol, EProtocolType flashProtocol, bool configurator, bool powerOffOn,
                               string verifyMapFile, bool forced)
        {
            Description = description;
            ProcedureIndex = procedureIndex;
            EepromProtocolID = eepromProtocolID;
            FlashBank = flashBank;
            Models = models;
            References = references;
            SWFile = swFile;
            EepromFile = eepromFile;
            FlashFile = flashFile;
            InstallerInfo = installerInfo;
            EepromInitialization = eepromInitialization;
            CPU = cpu;
            UpdateType = updateType;
            SWProtocol = swProtocol;
            EepromProtocol = eepromProtocol;
            PowerOffOn = powerOffOn;
        }
    }
}
