using System.IO;

namespace Obrotro.Euem.Sems.Library
{
    public interface IDeviceExternalSupport
    {
        /// <summary>
        /// Streams returned here are expected to be released through CloseDevice.
        /// </summary>
        Stream OpenDevice(string deviceName);
        void CloseDevice(Stream device);

        /**
         * @brief Executes the specified device control operation to a device.
         * @param device the device instance.
         * @param ioControlCode the device control code for the operation.
         * @param optionInValue the input control value used for this operation.
         * @param optionOutValue the returned value for this operation.
         * @return 1 when an operation completes successfully, 0 when fails.
         */
        int IOControl(Stream device, uint ioControlCode, byte[] optionInValue, byte[] optionOutValue);
    }
}
