/*
 * Holds a device's identity as read back in hex form: the Set methods parse hex strings into
 * product, variant, hardware version, bootloader and firmware values, and each settable property
 * raises PropertyChanged through ModelBase. The hardware version is read either as a major/minor
 * revision or as a lookup id, depending on its high byte. CheckFwVersion compares these values
 * with a loaded MSF to decide whether its identifiers match.
 */
using System;
using System.Collections.Generic;

namespace IxbeNia
{
    public class DeviceInfo : ModelBase
    {
        private ushort? productId;
        private ushort? variantId;
        private ushort? hardwareVersion;
        private byte? bootloaderId;
        private string serialNumber;
        private string firmwareVersion;

        public ushort? ProductID
        {
            get => productId;
            set => OnPropertyChanged(ref productId, value);
        }

        public ushort? VariantID
        {
            get => variantId;
            set => OnPropertyChanged(ref variantId, value);
        }

        public ushort? HwVersionID
        {
            get => hardwareVersion;
            set => OnPropertyChanged(ref hardwareVersion, value);
        }

        public byte HwVersionMinor // x.X
        {
            // A null version reads as 0 here and in HwVersionMajor; for example, 0x0102 gives
            // major 1 and minor 2.
            get => (byte)(hardwareVersion.GetValueOrDefault() & 0xFF);
        }
        public byte HwVersionMajor //X.x
        {
            get => (byte)(hardwareVersion.GetValueOrDefault() >> 8);
        }

        public bool SupportsNewHwVersionFormat
        {
            get
            {
                // A zero high byte means the whole value is treated as a DeviceLookup record id
                // instead of a revision number.
                return HwVersionMajor != 0;
            }
        }

        public string HwVersionString 
        {
            get
            {
                if (!SupportsNewHwVersionFormat)
                {
                    // Reached only when the high byte is 0; .Value throws if no hardware version
                    // has been set.
                    return DeviceLookup.DeviceRecords.GetRecordNameById(hardwareVersion.Value); 
                }
                else
                {
                    return $"Rev {HwVersionMajor}.{HwVersionMinor}";
                }
            }
        }

        public byte? BootloaderID
        {
            get => bootloaderId;
            set => OnPropertyChanged(ref bootloaderId, value);
        }

        public string SerialNumber
        {
            get => serialNumber;
            set => OnPropertyChanged(ref serialNumber, value);
        }

        public string FirmwareVersion
        {
            get => firmwareVersion;
            set => OnPropertyChanged(ref firmwareVersion, value);
        }

        public bool CanChangeSN
        {
            // This is an exact text comparison, so any other serial text, including null, gives
            // false.
            get => serialNumber == "SN: 65535";
        }

        public void SetConfiguration(string hex)
        {
            // Expects at least 8 hex chars: the first 4 are the variant and the next 4 the
            // product, so "000A0014" gives VariantID 10 and ProductID 20, the layout
            // MSF.GetConfiguration writes.
            string variantId = hex.Substring(0, 4);
            string productId = hex.Substring(4, 4);
            this.VariantID  = ushort.Parse(variantId, System.Globalization.NumberStyles.HexNumber);
            this.ProductID = ushort.Parse(productId, System.Globalization.NumberStyles.HexNumber);
        }
        public void SetHwVersion(string hex)
        {
            // Joins chars 2-3 and 6-7, so "00120034" gives 0x1234: major 18, minor 52, shown as
            // "Rev 18.52".
            string hwVersion = hex.Substring(2, 2) + hex.Substring(6,2);
            this.HwVersionID = ushort.Parse(hwVersion, System.Globalization.NumberStyles.HexNumber);
        }
        public void SetBootloader(string hex)
        {
            this.BootloaderID = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }
        public void SetFirmwareVersion(string hex)
        {
            // Only a 4-char value is parsed and other lengths leave the version unchanged; "0A05"
            // gives "10.5", and a bad first byte yields a string starting with ".". Writes go to
            // the field, so no PropertyChanged is raised.
            if (hex.Length == 4)
            {
                Int32 c;
                if (Int32.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out c))
                {
                    this.firmwareVersion = c.ToString();
                }
                else
                {
                    this.firmwareVersion = string.Empty;
                }
                this.firmwareVersion += ".";
                if (Int32.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out c))
                {
                    this.firmwareVersion += c.ToString();
                }
            }
        }


        public bool CheckFwVersion(MSF msf)
        {
            if (string.IsNullOrEmpty(msf.FirmwareVersion))
            {
                return true;
            }
            // When the serial matches the changeable value, the ids are not checked and the result
            // is true.
            if (!CanChangeSN)
            {
                // If any id equals 0xFFFF the match is skipped and true is returned; a null id
                // differs from 0xFFFF, so it is still checked.
                if(this.variantId != 0xFFFF && this.hardwareVersion != 0xFFFF && this.productId != 0xFFFF)
                {
                    // Device ids are compared as decimal strings with the MSF Ids, which
                    // GetConfiguration also parses as decimal; all three must match.
                    if (this.variantId.ToString() == msf.Variant.Id &&
                        this.hardwareVersion.ToString() == msf.HwVersion.Id &&
                        this.productId.ToString() == msf.Product.Id)
                    {
                        return true;
                    }
                    return false;
                }
            }
            return true;
        }
    }
}
