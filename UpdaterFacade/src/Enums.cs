using System;

namespace UpdaterFacade
{
    /// <summary>
    /// The protocol a step of an update runs through.
    /// </summary>
    public enum EProtocolType
    {
        None,
        Toshiba,
        RenesasSH7046,
        PGG12B068_APP,
        RamMonitorU,
        RamMonitorLongA,
        RamMonitorShortA,
        PGG12B068_EEPROM,
        Flash
    }

    public enum EepromMode
    {
        Write = 1,
        Verify,
        Download
    }

    public enum FlashMode
    {
        Write = 1,
        Verify,
        Download
    }

    /// <summary>
    /// The modes as the engineering page's combo boxes number them; equal to EepromMode and
    /// FlashMode.
    /// </summary>
    public enum Operation
    {
        UD_Write = 1,
        UD_Verify,
        UD_Read
    }

    /// <summary>
    /// Flash banks as the database's bank list numbers them, from 1; equal to FLASH_BANK.
    /// </summary>
    public enum FlashBank
    {
        Bank1 = 1,
        Bank2,
        Bank3
    }

    /// <summary>
    /// The steps of an update, run in this order.
    /// </summary>
    [Flags]
    public enum E_UpdateType
    {
        SW = 1,
        EEPROM = 2,
        Flash = 4
    }

    /// <summary>
    /// The file boxes a file error is shown at.
    /// </summary>
    public enum E_ExceptionFiles
    {
        SW_File,
        EEPROM_File,
        VERIFY_EEPROM_File,
        FLASH_File,
        VERIFY_FLASH_File
    }
}
