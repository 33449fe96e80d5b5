/*
 * Builds the Bluetooth LE write commands for a device firmware update, each a
 * CharacteristicWriteCommand aimed at AConnectionProtocol.FirmwareUpdateService. Payload bytes
 * come from DFUPackageHandler, or from the caller for the initial packet; this class only picks
 * the target characteristic and the device address. Control and request commands go to the
 * DFUControlPoint characteristic, while image size, initial packet and image chunks go to the
 * DFUPacket characteristic. Every method comes in two overloads: one addresses the device by a
 * Guid Id and the other by a string BluetoothAddress. The class holds no state and imposes no call
 * order, so the caller must send the writes in whatever sequence the update needs.
 */
using System;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE.FirmwareUpdate
{
    /// <summary>
    /// Static and stateless, so any method can be called from any thread without setup. Each call
    /// returns a new command object. In each overload pair, only the addressing property differs:
    /// Id for the Guid form, BluetoothAddress for the string form. The initializer does not set the
    /// other one.
    /// </summary>
    internal static class UpdateCommandCreator
    {
        /// <summary>
        /// An command to tell device to close all tasks and start Bootloader
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        /// <param name="firmwareType">Firmware Type</param>
        internal static Welnodex.V16.Core.Interfaces.Common.ICharacteristicWriteCommand StartBootloader(Guid id, FirmwareTypeEnum firmwareType)
        {
            // The payload depends only on firmwareType and is produced by DFUPackageHandler, so
            // the two StartBootloader overloads send identical bytes. The fully qualified return
            // type is the same ICharacteristicWriteCommand interface the other methods reach
            // through the using directive.
            var data = DFUPackageHandler.StartBootloaderCommand(firmwareType);
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        /// <summary>
        /// Same bootloader request as the Guid overload, addressed by BluetoothAddress instead of
        /// Id. Keep the two in step if the service, characteristic or payload source changes.
        /// </summary>
        internal static ICharacteristicWriteCommand StartBootloader(string bluetoothAddress, FirmwareTypeEnum firmwareType)
        {
            var data = DFUPackageHandler.StartBootloaderCommand(firmwareType);
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        /// <summary>
        /// An command to tell device to close all tasks and start Bootloader
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        /// <param name="sizeOfImage">Size Of Firmware Image</param>
        internal static Welnodex.V16.Core.Interfaces.Common.ICharacteristicWriteCommand ImageSize(Guid id, int[] sizeOfImage)
        {
            // The payload is built before the loop below reads sizeOfImage. A null array therefore
            // reaches DFUPackageHandler first, and the foreach throws NullReferenceException only
            // if that call has not already thrown. Unlike the bootloader request, this is written
            // to the DFUPacket characteristic, not the control point.
            var data = DFUPackageHandler.ImageSizeCommand(sizeOfImage);
            // Prints each entry of sizeOfImage to standard output, framed by hash signs. With an
            // empty array nothing is printed. The output has no effect on the returned command.
            foreach (int size in sizeOfImage)
            {
                Console.WriteLine($"#############################################################{size}###############################################");
            }
            // The target is DFUPacket because the size values are data that follow a control-point
            // request, rather than a request themselves.
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUPacket.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand ImageSize(string bluetoothAddress, int[] sizeOfImage)
        {
            // String-address twin of the Guid ImageSize: same payload, same console output per
            // size, same DFUPacket target.
            var data = DFUPackageHandler.ImageSizeCommand(sizeOfImage);
            foreach (int size in sizeOfImage)
            {
                Console.WriteLine($"#############################################################{size}###############################################");
            }
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUPacket.UUID,
                Data = data
            };
        }

        /// <summary>
        /// An command to start transmitting firmware file
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        internal static ICharacteristicWriteCommand InitialPacketStartCommand(Guid id)
        {
            // Takes no input, so it always produces the same bytes from DFUPackageHandler. It goes
            // to the control point to announce the initial packet; the packet itself is then sent
            // by InitialPacket.
            var data = DFUPackageHandler.InitialPacketStartCommand();
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand InitialPacketStartCommand(string bluetoothAddress)
        {
            // BluetoothAddress form of the initial packet start request. The payload and
            // characteristic match the Guid overload.
            var data = DFUPackageHandler.InitialPacketStartCommand();
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        /// <summary>
        /// An command to send the initial package
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        internal static ICharacteristicWriteCommand InitialPacket(Guid id, byte[] data)
        {
            // The only builder that does not call DFUPackageHandler. The caller's data array is
            // assigned to Data as given and sent on DFUPacket, so the caller must supply the fully
            // prepared bytes.
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUPacket.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand InitialPacket(string bluetoothAddress, byte[] data)
        {
            // Passes data straight through, like the Guid form. No length or null check is made
            // here, so an empty or null array reaches the command unchanged.
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUPacket.UUID,
                Data = data
            };
        }

        /// <summary>
        /// An command to tell device that the initial packet was sent
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        internal static ICharacteristicWriteCommand InitialPacketCompleteCommand(Guid id)
        {
            // Control-point request sent after the initial packet data, marking it as finished.
            // The bytes come from DFUPackageHandler with no arguments.
            var data = DFUPackageHandler.InitialPacketCompleteCommand();
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand InitialPacketCompleteCommand(string bluetoothAddress)
        {
            // BluetoothAddress counterpart of InitialPacketCompleteCommand, with an identical
            // payload and target.
            var data = DFUPackageHandler.InitialPacketCompleteCommand();
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        /// <summary>
        /// An command to request to return number block of 20 bytes
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        /// <param name="numberOfPackets">Number Of Packets</param>
        internal static ICharacteristicWriteCommand RequestPacketReceiptNotificationCommand(Guid id, short numberOfPackets)
        {
            // numberOfPackets is a short, so callers can pass only values from -32768 to 32767.
            // This method does not check the sign or range before handing the value to
            // DFUPackageHandler to encode.
            var data = DFUPackageHandler.RequestPacketReceiptNotificationCommand(numberOfPackets);
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand RequestPacketReceiptNotificationCommand(string bluetoothAddress, short numberOfPackets)
        {
            // Same packet receipt notification request as the Guid overload, with numberOfPackets
            // passed unchanged to DFUPackageHandler.
            var data = DFUPackageHandler.RequestPacketReceiptNotificationCommand(numberOfPackets);
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        /// <summary>
        /// A command to tell device to prepare to receive a firmware image
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        internal static ICharacteristicWriteCommand ReceiveFirmwareImageCommand(Guid id)
        {
            // Control-point request with no parameters, sent before image chunks are written to
            // DFUPacket with PartialOfFirmwareImage.
            var data = DFUPackageHandler.ReceiveFirmwareImageCommand();
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand ReceiveFirmwareImageCommand(string bluetoothAddress)
        {
            // BluetoothAddress form of the firmware image receive request.
            var data = DFUPackageHandler.ReceiveFirmwareImageCommand();
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        /// <summary>
        ///EEPROM
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        internal static ICharacteristicWriteCommand ReceiveEEPROMImageCommand(Guid id)
        {
            // Mirrors ReceiveFirmwareImageCommand but takes its payload from
            // DFUPackageHandler.ReceiveEEPROMImageCommand. Both go to the control point and differ
            // only in the bytes produced.
            var data = DFUPackageHandler.ReceiveEEPROMImageCommand();
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand ReceiveEEPROMImageCommand(string bluetoothAddress)
        {
            // BluetoothAddress form of the EEPROM receive request, with the same payload and
            // control-point target as the Guid overload.
            var data = DFUPackageHandler.ReceiveEEPROMImageCommand();
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        /// <summary>
        /// An command to send firmware image partially (20 bytes)
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        /// <param name="trunks">Trunks of full firmware image</param>
        /// <param name="sentTimes">Sent Times</param>
        internal static ICharacteristicWriteCommand PartialOfFirmwareImage(Guid id, byte[][] trunks, int sentTimes)
        {
            // Chunk selection is left entirely to DFUPackageHandler, which receives the whole
            // trunks array and the sentTimes counter. The caller must track sentTimes across
            // calls, since this class keeps no position. The resulting bytes are written to
            // DFUPacket.
            var data = DFUPackageHandler.PartialOfFirmwareImage(trunks, sentTimes);
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUPacket.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand PartialOfFirmwareImage(string bluetoothAddress, byte[][] trunks, int sentTimes)
        {
            // Same chunk selection as the Guid overload: trunks and sentTimes pass unchanged to
            // DFUPackageHandler, and the result goes to DFUPacket.
            var data = DFUPackageHandler.PartialOfFirmwareImage(trunks, sentTimes);
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUPacket.UUID,
                Data = data
            };
        }

        /// <summary>
        /// Command to validate that firmware sent has not error
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        internal static ICharacteristicWriteCommand ValidateFirmwareCommand(Guid id)
        {
            // Validation request with no arguments, sent to the control point once the image
            // chunks have been written.
            var data = DFUPackageHandler.ValidateFirmwareCommand();
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand ValidateFirmwareCommand(string bluetoothAddress)
        {
            // BluetoothAddress form of the firmware validation request.
            var data = DFUPackageHandler.ValidateFirmwareCommand();
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        /// <summary>
        /// Command to validate that EEPROM sent has not error
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        internal static ICharacteristicWriteCommand ValidateEEPROMCommand(Guid id)
        {
            // EEPROM counterpart of ValidateFirmwareCommand. Only the DFUPackageHandler method
            // that supplies the bytes differs; the service and characteristic are the same.
            var data = DFUPackageHandler.ValidateEEPROMCommand();
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand ValidateEEPROMCommand(string bluetoothAddress)
        {
            // BluetoothAddress form of the EEPROM validation request.
            var data = DFUPackageHandler.ValidateEEPROMCommand();
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        /// <summary>
        /// An command to active firmware image and reset system
        /// </summary>
        /// <param name="id">Bluetooth Id</param>
        internal static ICharacteristicWriteCommand ActiveAndResetCommand(Guid id)
        {
            // Final control-point request of the set, with no arguments. The payload comes from
            // DFUPackageHandler.ActiveAndResetCommand.
            var data = DFUPackageHandler.ActiveAndResetCommand();
            return new CharacteristicWriteCommand()
            {
                Id = id,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }

        internal static ICharacteristicWriteCommand ActiveAndResetCommand(string bluetoothAddress)
        {
            // BluetoothAddress form of the activate and reset request, identical in payload and
            // target to the Guid overload.
            var data = DFUPackageHandler.ActiveAndResetCommand();
            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = AConnectionProtocol.FirmwareUpdateService,
                CharacteristicUUID = AConnectionProtocol.DFUControlPoint.UUID,
                Data = data
            };
        }
    }
}
