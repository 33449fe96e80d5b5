/*
 * Builds ordered queues of characteristic write commands that send a timer's settings and
 * switching programs to a device identified by a Guid. It also converts a timer program to and
 * from a byte image made of a 2-byte package count followed by 14-byte blocks. Settings commands
 * cover the name, display and time options, GPS and astro correction, then each channel's id, name
 * and service hours. Program commands start with direction and package count, then give each
 * switching program's header, date ranges and time commands. All program commands share one
 * PackageCreator, whose PackageId is 0 for the first switching program and rises by one for each
 * following one.
 */
using System;
using System.Collections.Generic;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;

namespace Welnodex.V16.Core.Base.Connection.Timer.Helper
{
    public static class QueueGeneratorNew
    {
        private const int PROG_BLOCK_SIZE = 14;

        /// <summary>
        /// The caller's settings queue is not copied: the program commands are appended to it and
        /// the same instance is returned.
        /// </summary>
        public static Queue<ICharacteristicWriteCommand> GenerateQueueTimerData(Guid id,
            IConnectionProtocol connectionProtocol, Queue<ICharacteristicWriteCommand> settings, ITimerProgram timerProgram)
        {
            var queue = settings;

            foreach (var command in GenerateQueueTimerProgram(id, connectionProtocol, timerProgram))
            {
                queue.Enqueue(command);
            }

            return queue;
        }

        public static Queue<ICharacteristicWriteCommand> GenerateQueueTimerProgram(Guid id,
            IConnectionProtocol connectionProtocol, ITimerProgram timerProgram)
        {
            // A single PackageCreator serves every command of this queue, including the direction
            // and count commands.
            var write = new PackageCreator();
            var queue = new Queue<ICharacteristicWriteCommand>();
            queue.Enqueue(WriteCommandCreatorNew.Direction(connectionProtocol, id,
                AConnectionProtocol.DirectionWrite, write));
            queue.Enqueue(WriteCommandCreatorNew.PackageCount(connectionProtocol, id,
                TimerProgramAnalyzer.GetPackageCount(timerProgram), write));

            // Reset to 0 before the first header, and raised after each switching program's last
            // time command.
            write.PackageId = 0;
            foreach (var switchingProgram in timerProgram.SwitchingPrograms)
            {
                queue.Enqueue(WriteCommandCreatorNew.SwitchingProgramHeader(connectionProtocol, id,
                    switchingProgram, write));
                foreach (var dateRange in switchingProgram.DateRanges)
                {
                    queue.Enqueue(WriteCommandCreatorNew.DateRange(connectionProtocol, id, dateRange,
                        write));
                }
                foreach (var timeCommand in switchingProgram.TimeCommands)
                {
                    queue.Enqueue(WriteCommandCreatorNew.TimeCommand(connectionProtocol, id, timeCommand,
                        write));
                }
                write.PackageId++;
            }

            return queue;
        }

        public static Queue<ICharacteristicWriteCommand> GenerateQueueTimerSettings(Guid id,
            IConnectionProtocol connectionProtocol, ITimer timer)
        {
            var write = new PackageCreator();
            var queue = new Queue<ICharacteristicWriteCommand>();

            var timerSettings = timer.TimerSettings;

            queue.Enqueue(WriteCommandCreatorNew.DeviceName(connectionProtocol, id, timer.Name));
            queue.Enqueue(WriteCommandCreatorNew.Language(connectionProtocol, id, timerSettings.Language));
            queue.Enqueue(WriteCommandCreatorNew.Displaylight(connectionProtocol, id,
                timerSettings.DisplayLight));
            queue.Enqueue(WriteCommandCreatorNew.DaylightSavingTime(connectionProtocol, id,
                timerSettings.DaylightSavingTime));
            queue.Enqueue(WriteCommandCreatorNew.TimeZone(connectionProtocol, id,
                timerSettings.TimeZone));
            queue.Enqueue(WriteCommandCreatorNew.TimeFormat(connectionProtocol, id,
                timerSettings.Time24hMode));
            queue.Enqueue(WriteCommandCreatorNew.FirstDayOfWeek(connectionProtocol, id,
                timerSettings.FirstDayOfWeek));
            queue.Enqueue(WriteCommandCreatorNew.Gps(connectionProtocol, id, timerSettings.Gps));
            queue.Enqueue(WriteCommandCreatorNew.AstroCorrection(connectionProtocol, id,
                timerSettings.IsAstroActive));

            // Channel commands follow the general settings in the same queue.
            GenerateQueueChannel(id, connectionProtocol, timerSettings.Channels, queue);

            return queue;
        }

        /// <summary>
        /// For each channel, appends id, name and desired service hours, plus a command that sets
        /// the actual counter to 0 when ResetServiceHourCountActual is set. The flag is left
        /// unchanged, so every call made while it is set queues the reset again. An exception ends
        /// the loop without being reported and keeps the commands already queued.
        /// </summary>
        private static void GenerateQueueChannel(Guid id,
            IConnectionProtocol connectionProtocol,
            IEnumerable<IChannel> channels, Queue<ICharacteristicWriteCommand> queue)
        {
            try
            {
                foreach (var channel in channels)
                {
                    queue.Enqueue(WriteCommandCreatorNew.ChannelId(connectionProtocol, id,
                        channel.ChannelNrWithOffset));
                    queue.Enqueue(WriteCommandCreatorNew.ChannelName(connectionProtocol, id,
                        channel.Name));
                    queue.Enqueue(WriteCommandCreatorNew.ServiceHourCounterDesiredValue(connectionProtocol,
                        id, channel.ServiceHourCounter));
                    if (channel.ResetServiceHourCountActual)
                    {
                        queue.Enqueue(WriteCommandCreatorNew.ServiceHourCounterActual(connectionProtocol,
                            id,
                            0));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the raw packages in program order: for each switching program, the header (which
        /// carries its number of date ranges), then date ranges, then time commands; the direction
        /// and count commands are not included.
        /// </summary>
        public static Queue<byte[]> GenerateByteQueue(ITimerProgram timerProgram)
        {
            var process = new Queue<byte[]>();
            var write = new PackageCreator { PackageId = 0 };

            foreach (var switchingProgram in timerProgram.SwitchingPrograms)
            {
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
            // For example, five packages need 5 * 14 + 2 = 72 bytes, with the count in the first
            // two.
            var byteProgram = new byte[byteQueue.Count * PROG_BLOCK_SIZE + 2];
            // The count is cast to ushort and stored in the machine's byte order through
            // BitConverter.
            System.Array.Copy(System.BitConverter.GetBytes((ushort)byteQueue.Count), 0, byteProgram, 0, 2);
            if (byteQueue.Count > 0)
            {
                var index = 2;
                do
                {
                    // Exactly 14 bytes are copied from each package, so every package from
                    // GenerateByteQueue must be at least that long.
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

            // Needs at least two bytes; the count read here limits how many blocks are parsed.
            var size = System.BitConverter.ToUInt16(bytes, 0);
            // Stops at the stated count or when a full 14-byte block no longer fits: a count of 2
            // with a 40-byte array reads blocks at offsets 2 and 16, and the bytes from offset 30
            // on are ignored.
            for (int i = 2; i < size * PROG_BLOCK_SIZE + 2 && i + PROG_BLOCK_SIZE <= bytes.Length; i += PROG_BLOCK_SIZE)
            {
                var package = new byte[PROG_BLOCK_SIZE];
                System.Array.Copy(bytes, i, package, 0, PROG_BLOCK_SIZE);
                readQueue.Enqueue(readPackage.DisassembleContentBufferPackage(package));
            }

            // Yields null if any package cannot be placed in a switching program.
            return QueueParser.TimerProgramFromQueue(readQueue);
        }
    }
}
