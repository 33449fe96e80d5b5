/*
 * Holds a timer model's capability and identity values, with a field-by-field Clone and an IsEqual
 * that compares a subset of them.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Base.Helper;

namespace Welnodex.V16.Core.Base
{
    public class TimerProperties : ITimerProperties
    {

        public int ChannelCount { get; set; }

        public string TimerTypeName { get; set; }

        public int FirmwareVersion { get; set; }

        public TimerType TimerType { get; set; }

        public OemTimerType OemTimerType { get; set; }

        public bool AdvancedMode { get; set; }

        public bool Astro { get; set; }

        public int MemorySpaces { get; set; }

        public int MaxTotalNumberOfPrograms { get; set; }

        public int MaxNumberProgramsWithDate { get; set; }

        public int MaxChannelExtensions { get; set; }

        public bool Bluetooth { get; set; }

        public string ModelName { get; set; }

        public string Manufacturer { get; set; }

        public OEMVersion OEMVersion { get; set; }

        /// <summary>
        /// Starts from DataHelper's defaults and then overwrites all fifteen properties declared
        /// here, so the result matches this instance whatever the defaults contain.
        /// </summary>
        public ITimerProperties Clone()
        {
            TimerProperties timerProperties = DataHelper.DefaultTimerProperties();
            timerProperties.AdvancedMode = AdvancedMode;
            timerProperties.Astro = Astro;
            timerProperties.Bluetooth = Bluetooth;
            timerProperties.ChannelCount = ChannelCount;
            timerProperties.FirmwareVersion = FirmwareVersion;
            timerProperties.Manufacturer = Manufacturer;
            timerProperties.MaxChannelExtensions = MaxChannelExtensions;
            timerProperties.MaxNumberProgramsWithDate = MaxNumberProgramsWithDate;
            timerProperties.MaxTotalNumberOfPrograms = MaxTotalNumberOfPrograms;
            timerProperties.MemorySpaces = MemorySpaces;
            timerProperties.ModelName = ModelName;
            timerProperties.OemTimerType = OemTimerType;
            timerProperties.OEMVersion = OEMVersion;
            timerProperties.TimerType = TimerType;
            timerProperties.TimerTypeName = TimerTypeName;
            return timerProperties;
        }

        /// <summary>
        /// Compares eleven of the fifteen values and ignores Astro, MaxChannelExtensions, ModelName
        /// and TimerTypeName, so two sets that differ only in ModelName count as equal.
        /// Manufacturer uses string ==, which compares text ordinally and treats two nulls as
        /// equal. The argument must not be null. A template from Timer.CloneTimerAsTemplate has
        /// FirmwareVersion 0, so it differs from a source with a non-zero version.
        /// </summary>
        public bool IsEqual(ITimerProperties timerProperties)
        {
            if (
                ChannelCount == timerProperties.ChannelCount &&
                AdvancedMode == timerProperties.AdvancedMode &&
                Bluetooth == timerProperties.Bluetooth &&
                MaxNumberProgramsWithDate == timerProperties.MaxNumberProgramsWithDate &&
                MaxTotalNumberOfPrograms == timerProperties.MaxTotalNumberOfPrograms &&
                MemorySpaces == timerProperties.MemorySpaces &&
                TimerType == timerProperties.TimerType &&
                FirmwareVersion == timerProperties.FirmwareVersion &&
                OEMVersion == timerProperties.OEMVersion &&
                Manufacturer == timerProperties.Manufacturer &&
                OemTimerType == timerProperties.OemTimerType
            )
            {
                return true;
            }
            return false;
        }
    }
}
