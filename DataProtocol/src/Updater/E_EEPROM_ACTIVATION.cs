namespace DataProtocol.Updater
{
    /// <summary>
    /// How the RAM monitor is told that the EEPROM is going to be written.
    /// </summary>
    public enum E_EEPROM_ACTIVATION
    {
        /// <summary>
        /// No command; the board is switched off and on instead.
        /// </summary>
        NONE,
        U_COMMAND,
        LONG_A,
        SHORT_A
    }
}
