/*
 * Defines the serial and CAN port settings and a port contract for talking to a device. The
 * contract covers connecting, reading device info, uploading firmware from an MSF, and entering or
 * leaving a bootloader. BaudRate display names come from either RS232 or CAN resources, which
 * splits the rates by bus.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IxbeNia.Ports
{
    public enum BaudRate
    {
        [Display(Name = "115200", ResourceType = typeof(Resources.RS232))]
        _115200 = 115200,

        [Display(Name = "9600", ResourceType = typeof(Resources.RS232))]
        _9600 = 9600,

        [Display(Name = "19200", ResourceType = typeof(Resources.RS232))]
        _19200 = 19200,

        [Display(Name = "500K", ResourceType = typeof(Resources.CAN))]
        _500K = 500000,

        [Display(Name = "10K", ResourceType = typeof(Resources.CAN))]
        _10K = 10000,

        [Display(Name = "50K", ResourceType = typeof(Resources.CAN))]
        _50K = 50000,

        [Display(Name = "100K", ResourceType = typeof(Resources.CAN))]
        _100K = 100000,

        [Display(Name = "125K", ResourceType = typeof(Resources.CAN))]
        _125K = 125000,

        [Display(Name = "250K", ResourceType = typeof(Resources.CAN))]
        _250K = 250000,

        [Display(Name = "1M", ResourceType = typeof(Resources.CAN))]
        _1M = 1000000,
    }

    public enum StatusCode
    {
        OK = 0,
        E1,
        E2,
        E3,
        E4,
        /// <summary>
        /// Implicit numbering continues from E4, so E7 has the value 5, not 7.
        /// </summary>
        E7,
        Unknown = 6
    }

    public enum ComPortBaud
    {
        [Display(Name = "RS-232")]
        RS232,
        CAN,
    }

    public interface IPort
    {
        /// <summary>
        /// Typed as object, so callers must cast it to whatever concrete port the implementation
        /// holds.
        /// </summary>
        object Port { get; set; }

        string PortName { get; }

        double Progress { get; }

        BaudRate BaudRate { get; set; }

        bool Connected { get; }

        bool Uploading { get; }

        double ProgressMax { get; }

        void Connect();

        DeviceInfo GetDeviceInfo();

        void UploadFirmware(MSF msf, DeviceInfo deviceInfo);

        void Disconnect();

        void ResetToBootloader(int version);

        void ExitBootloader();

        event ConnectedChangedDelegate ConnectedChanged;
    }
}
