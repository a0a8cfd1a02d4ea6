namespace DataProtocol.Protocol
{
    /// <summary>
    /// Level of a log message. CLogger hands only INFO to its callback.
    /// </summary>
    public enum E_DEBUG_LEVEL
    {
        INFO = 0,
        DEBUG = 1
    }

    /// <summary>
    /// Status the RAM monitor reports for the EEPROM initialization.
    /// </summary>
    public enum INIT_STATUS : byte
    {
        DONE = 0x00,
        BUSY = 0x01,
        FALSE = 0x02
    }

    /// <summary>
    /// Flash banks of the RAM monitor's K commands, numbered as the bank list.
    /// </summary>
    public enum FLASH_BANK : byte
    {
        BANK1 = 1,
        BANK2 = 2,
        BANK3 = 3
    }
}
