/*
 * Builds ordered queues of Bluetooth characteristic write commands that send a timer's settings
 * and switching programs to a device given by its Bluetooth address. It also turns a timer program
 * into a flat byte image and back. Settings commands come first: name, language, display, time
 * options, GPS and astro correction, then per-channel data. Program commands start with direction
 * and package count, then list each switching program's header, date ranges and time commands, all
 * built with one shared PackageCreator. The byte image is a 2-byte package count followed by
 * 14-byte blocks, and is read back through PackageReader and QueueParser.
 */
using System.Collections.Generic;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;

namespace Welnodex.V16.Core.Base.Connection.Timer.Helper
{
    public static class QueueGenerator
    {
        private const int PROG_BLOCK_SIZE = 14;

        /// <summary>
        /// The settings queue is built first and the program commands are appended to it, so when
        /// the queue is dequeued in order, every settings command precedes the program commands.
        /// </summary>
        public static Queue<ICharacteristicWriteCommand> GenerateQueueTimerData(string bluetoothAddress,
            IConnectionProtocol connectionProtocol, ITimer timer, ITimerProgram timerProgram)
        {
            var queue = GenerateQueueTimerSettings(bluetoothAddress, connectionProtocol, timer);

            foreach (var command in GenerateQueueTimerProgram(bluetoothAddress, connectionProtocol, timerProgram))
            {
                queue.Enqueue(command);
            }

            return queue;
        }

        public static Queue<ICharacteristicWriteCommand> GenerateQueueTimerProgram(string bluetoothAddress,
            IConnectionProtocol connectionProtocol, ITimerProgram timerProgram)
        {
            // One PackageCreator is handed to every program command builder; PackageId changes
            // between switching programs, so each builder gets the instance while it holds that
            // program's index.
            var write = new PackageCreator();
            var queue = new Queue<ICharacteristicWriteCommand>();
            queue.Enqueue(WriteCommandCreator.Direction(connectionProtocol, bluetoothAddress,
                AConnectionProtocol.DirectionWrite, write));
            // The package count comes from TimerProgramAnalyzer and is queued before any program
            // package.
            queue.Enqueue(WriteCommandCreator.PackageCount(connectionProtocol, bluetoothAddress,
                TimerProgramAnalyzer.GetPackageCount(timerProgram), write));

            // PackageId is set to 0 after the Direction and PackageCount builders have used the
            // instance, so the first switching program starts from 0.
            write.PackageId = 0;
            foreach (var switchingProgram in timerProgram.SwitchingPrograms)
            {
                queue.Enqueue(WriteCommandCreator.SwitchingProgramHeader(connectionProtocol, bluetoothAddress,
                    switchingProgram, write));
                foreach (var dateRange in switchingProgram.DateRanges)
                {
                    queue.Enqueue(WriteCommandCreator.DateRange(connectionProtocol, bluetoothAddress, dateRange,
                        write));
                }
                foreach (var timeCommand in switchingProgram.TimeCommands)
                {
                    queue.Enqueue(WriteCommandCreator.TimeCommand(connectionProtocol, bluetoothAddress, timeCommand,
                        write));
                }
                // With two switching programs, the first one's header, date ranges and time
                // commands are built while PackageId is 0, and the second one's while it is 1.
                write.PackageId++;
            }

            return queue;
        }

        public static Queue<ICharacteristicWriteCommand> GenerateQueueTimerSettings(string bluetoothAddress,
            IConnectionProtocol connectionProtocol, ITimer timer)
        {
            var write = new PackageCreator();
            var queue = new Queue<ICharacteristicWriteCommand>();

            var timerSettings = timer.TimerSettings;

            queue.Enqueue(WriteCommandCreator.DeviceName(connectionProtocol, bluetoothAddress, timer.Name));
            queue.Enqueue(WriteCommandCreator.Language(connectionProtocol, bluetoothAddress, timerSettings.Language));
            queue.Enqueue(WriteCommandCreator.Displaylight(connectionProtocol, bluetoothAddress,
                timerSettings.DisplayLight));
            queue.Enqueue(WriteCommandCreator.DaylightSavingTime(connectionProtocol, bluetoothAddress,
                timerSettings.DaylightSavingTime));
            queue.Enqueue(WriteCommandCreator.TimeZone(connectionProtocol, bluetoothAddress,
                timerSettings.TimeZone));
            queue.Enqueue(WriteCommandCreator.TimeFormat(connectionProtocol, bluetoothAddress,
                timerSettings.Time24hMode));
            queue.Enqueue(WriteCommandCreator.FirstDayOfWeek(connectionProtocol, bluetoothAddress,
                timerSettings.FirstDayOfWeek));
            queue.Enqueue(WriteCommandCreator.Gps(connectionProtocol, bluetoothAddress, timerSettings.Gps));
            queue.Enqueue(WriteCommandCreator.AstroCorrection(connectionProtocol, bluetoothAddress,
                timerSettings.IsAstroActive));

            // Channel commands go into the same queue after the general settings.
            GenerateQueueChannel(bluetoothAddress, connectionProtocol, timerSettings.Channels, queue);

            return queue;
        }

        /// <summary>
        /// Appends per channel: id, name, desired service hours, and a reset of the actual counter
        /// to 0 only when requested (the request is then cleared). An exception stops the loop
        /// silently, leaving the commands added so far in the queue.
        /// </summary>
        private static void GenerateQueueChannel(string bluetoothAddress,
            IConnectionProtocol connectionProtocol,
            IEnumerable<IChannel> channels, Queue<ICharacteristicWriteCommand> queue)
        {
            try
            {
                foreach (var channel in channels)
                {
                    queue.Enqueue(WriteCommandCreator.ChannelId(connectionProtocol, bluetoothAddress,
                        channel.ChannelNrWithOffset));
                    queue.Enqueue(WriteCommandCreator.ChannelName(connectionProtocol, bluetoothAddress,
                        channel.Name));
                    queue.Enqueue(WriteCommandCreator.ServiceHourCounterDesiredValue(connectionProtocol,
                        bluetoothAddress, channel.ServiceHourCounter));
                    if (channel.ResetServiceHourCountActual)
                    {
                        queue.Enqueue(WriteCommandCreator.ServiceHourCounterActual(connectionProtocol,
                            bluetoothAddress,
                            0));
                        // The flag is cleared on the channel object itself, so building the queue
                        // again for the same timer no longer includes the reset.
                        channel.ResetServiceHourCountActual = false;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Produces the program's raw packages in the same order as the program commands, header
        /// then date ranges then time commands for each switching program, without the direction
        /// and count commands.
        /// </summary>
        public static Queue<byte[]> GenerateByteQueue(ITimerProgram timerProgram)
        {
            var process = new Queue<byte[]>();
            var write = new PackageCreator { PackageId = 0 };

            foreach (var switchingProgram in timerProgram.SwitchingPrograms)
            {
                // The header carries the number of date ranges in its switching program.
                process.Enqueue(write.AssembleProgramHeaderPackage(switchingProgram.Name,
                    switchingProgram.Priority,
                    switchingProgram.DateRanges.Count));
                foreach (var dateRange in switchingProgram.DateRanges)
                {
                    process.Enqueue(write.AssembleDateRangePackage(dateRange));
                }
                foreach (var timeCommand in switchingProgram.TimeCommands)
                {
                    process.Enqueue(write.AssembleTimeCommandPackage(timeCommand));
                }
                write.PackageId++;
            }

            return process;
        }

        public static byte[] TimerProgramToByte(ITimerProgram program)
        {
            var byteQueue = GenerateByteQueue(program);
            // Two bytes hold the package count, plus 14 bytes per package: three packages give 3 *
            // 14 + 2 = 44 bytes. Array.Copy below copies exactly 14 bytes from each package, so
            // every package must hold at least that many.
            var byteProgram = new byte[byteQueue.Count * PROG_BLOCK_SIZE + 2];
            // BitConverter writes the count in the machine's byte order, and TimerProgramFromByte
            // reads it back with the same converter.
            System.Array.Copy(System.BitConverter.GetBytes((ushort)byteQueue.Count), 0, byteProgram, 0, 2);
            // An empty program yields only the two count bytes, both 0.
            if (byteQueue.Count > 0)
            {
                var index = 2;
                do
                {
                    System.Array.Copy(byteQueue.Dequeue(), 0, byteProgram, index, PROG_BLOCK_SIZE);
                    index += PROG_BLOCK_SIZE;
                }
                while (byteQueue.Count > 0);
            }
            return byteProgram;
        }

        public static ITimerProgram TimerProgramFromByte(byte[] bytes)
        {
            var readPackage = new PackageReader();
            var readQueue = new Queue<ContentBufferReadPackage>();

            // An array shorter than two bytes makes ToUInt16 throw.
            var size = System.BitConverter.ToUInt16(bytes, 0);
            // The loop stops at the stated count or at the end of the array, whichever comes
            // first: with a count of 3 and a 30-byte array, it reads blocks at offsets 2 and 16
            // and stops at 30, because 30 + 14 exceeds 30.
            for (int i = 2; i < size * PROG_BLOCK_SIZE + 2 && i + PROG_BLOCK_SIZE <= bytes.Length; i += PROG_BLOCK_SIZE)
            {
                var package = new byte[PROG_BLOCK_SIZE];
                System.Array.Copy(bytes, i, package, 0, PROG_BLOCK_SIZE);
                readQueue.Enqueue(readPackage.DisassembleContentBufferPackage(package));
            }

            // The parser returns null when any package cannot be assigned to a switching program.
            return QueueParser.TimerProgramFromQueue(readQueue);
        }
    }
}
