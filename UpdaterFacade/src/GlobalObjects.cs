using System.Collections.Generic;
using System.Linq;
using UpdaterFacade.GUI.View;

namespace UpdaterFacade
{
    /// <summary>
    /// What the whole program shares: the database, the port selection and the options of the
    /// next update.
    /// </summary>
    public static class GlobalObjects
    {
        public static DatabaseReader dbReader;

        public static ComObjectSelector comObjectSelector = new ComObjectSelector();

        /// <summary>
        /// Protocol types by key: SW_ and the database's SW protocol id, EEP_ and the position in
        /// the EEPROM protocol list (from 1).
        /// </summary>
        public static Dictionary<string, EProtocolType> protocolMapping = new Dictionary<string, EProtocolType>();

        public static bool eepromInitialization;
        public static bool powerOffOn;

        /// <summary>
        /// Lets a procedure run on a board whose software ID is not among its references.
        /// </summary>
        public static bool forcedMode;

        /// <summary>
        /// Downloads the board's EEPROM to a backup file before it is written.
        /// </summary>
        public static bool BackupMode;

        /// <summary>
        /// Reads the database and the protocol mapping it holds.
        /// </summary>
        public static void LoadDatabase(string fileName)
        {
            dbReader = new DatabaseReader(fileName);
            protocolMapping = dbReader.GetProtocolMapping();
        }

        /// <summary>
        /// The EEPROM protocol position of a procedure. KeyNotFoundException for an unknown one.
        /// </summary>
        public static int Get_EEP_Protocol_ID(int procedure)
        {
            return dbReader.GetProcedures().ToDictionary(p => p.ProcedureIndex)[procedure].EepromProtocolID;
        }
    }

    public static class CustomModeVars
    {
        /// <summary>
        /// Set while the update comes from the engineering page.
        /// </summary>
        public static bool active;
    }
}
