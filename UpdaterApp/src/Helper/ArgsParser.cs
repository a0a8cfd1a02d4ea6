namespace UpdaterApp.Helper
{
    /// <summary>
    /// The program's arguments: "engineering" first starts on the engineering page, then options
    /// each followed by its value, as an exported batch file writes them. "1" is true for the
    /// flags. A number that does not parse gives 0, which the engineering page reports as unknown
    /// for the modes and the bank.
    /// </summary>
    public class ArgsParser
    {
        public bool engineering;
        public int procedure = -1;
        public int eepromMode = 1;
        public int flashMode = 1;
        public int flashBank = 1;
        public string cpu;
        public string cpuFlash;
        public bool? Configurator;
        public int EepromProtocol = -1;
        public string softwareFile;
        public string eepromFile;
        public string verifyMapFile;
        public string flashFile;
        public string verifyFlashMapFile;
        public bool initEeprom;
        public bool powerOffOn;

        public ArgsParser(string[] args)
        {
            engineering = args.Length > 0 && args[0] == "engineering";
            for (int i = engineering ? 1 : 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "-cpu": cpu = value; break;
                    case "-cpu_flash": cpuFlash = value; break;
                    case "-configurator": Configurator = value == "1"; break;
                    case "-eeprom_protocol": int.TryParse(value, out EepromProtocol); break;
                    case "-eeprom_mode": int.TryParse(value, out eepromMode); break;
                    case "-flash_mode": int.TryParse(value, out flashMode); break;
                    case "-flash_bank": int.TryParse(value, out flashBank); break;
                    case "-procedure": int.TryParse(value, out procedure); break;
                    case "-software": softwareFile = value; break;
                    case "-eeprom": eepromFile = value; break;
                    case "-verifyMap": verifyMapFile = value; break;
                    case "-flash": flashFile = value; break;
                    case "-verifyFlashMap": verifyFlashMapFile = value; break;
                    case "-init": initEeprom = value == "1"; break;
                    case "-powerOffOn": powerOffOn = value == "1"; break;
                }
            }
        }
    }
}
