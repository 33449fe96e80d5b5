namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// characteristics types of Bluetooth
  /// </summary>
  public enum CharacteristicType
  {
    // PLACEHOLDERS - will not be paired with GATT Services and characteristics due to custom Talento API
    VendorUnregistered = 0,
    /// <summary>
    /// Value 26 sits outside the order of the list; keep the numbers unique, as they pair with
    /// device commands.
    /// </summary>
    VendorRegistered = 26,

    // COMMAND READ / COMMAND READ / READ
    SerialNumber = 1,        // Serial number uint = 3
    DeviceName = 22,   //Device Name string[20]
    DisplaylightTime = 2,   //display light time
    UsedMemory = 3,              //used memory in programtable
    ChannelId = 4,              //Channel id
    TotalHourCounter = 5,              //Total hour counter
    ServiceHourCounterDesiredValue = 6,              //service hour counter
    ServiceHourCounterActual = 7,              //service hour counter
    ChannelState = 8,              //channel state
    ChannelName = 18,              //Channel name

    AvailableChannels = 27,              // Available Channels (Channels + Extensions)

    // COMMAND READ/WRITE
    DaylightSavingTime = 9,              //daylight saving time (booland time offset)
    Extensions = 28,              //channel extensions

    // COMMAND WRITE
    Time = 16,              //time
    TimeZoneOffset = 19,              //time zone
    TimeFormat = 20,              //time fomat
    FirstDayOfWeek = 21,              //first day of week
    Gps = 15,              //Gps
    VersionEEPROMType = 17,              //Version EEPROM + Type
    /// <summary>
    /// Shares value 18 with ChannelName, so the two cannot be told apart by their numeric value.
    /// </summary>
    Characteristic = 18,              //Characteristic

    //Characteristic Write, WriteWithoutReponse
    Pin = 23,              //Pin
    Language = 25,              //Language
    AstroCorrection = 34,              //Astro correction

    // CHARACTERISTIC TYPES FOR FIRMWARE UPDATE
    Direction = 11,
    PackageCount = 12,
    PackageCounter = 13,
    ContentBuffer = 14,
    DeviceId = 33,
    /// <summary>
    /// Shares value 34 with AstroCorrection.
    /// </summary>
    ConstCharacteristicType = 34  // common characteristic for all Bluetooth devices
  }
}
