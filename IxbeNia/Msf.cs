/*
 * Describes a firmware package: Info entries for product, hardware version and variant, two
 * firmware version parts, and a list of HEX record strings. Parse decrypts the input with
 * RijndaelHelper and lets Json.NET fill the properties by name. Ids are held as decimal strings
 * and converted to hex text by GetConfiguration and GetHwVersion. Loaded reports whether every
 * part is present.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace IxbeNia
{
    public class MSF : ModelBase
    {
        #region Properties
        private MSF.Info product;
        private MSF.Info hwVersion;
        private MSF.Info variant;

        private string fw1;
        private string fw2;

        private List<string> hexData;

        /// <summary>
        /// True only when every Id and Name and both firmware parts are non-blank and there is at
        /// least one HEX record.
        /// </summary>
        public bool Loaded 
        { 
            get
            {
                return 
                    !string.IsNullOrWhiteSpace(product.Id) &&
                    !string.IsNullOrWhiteSpace(product.Name) &&
                    !string.IsNullOrWhiteSpace(hwVersion.Id) &&
                    !string.IsNullOrWhiteSpace(hwVersion.Name) &&
                    !string.IsNullOrWhiteSpace(variant.Id) &&
                    !string.IsNullOrWhiteSpace(variant.Name) &&
                    !string.IsNullOrWhiteSpace(fw1) &&
                    !string.IsNullOrWhiteSpace(fw2) &&
                    this.HEX.Count > 0; 
            } 
        }

        public Info Product
        {
            get
            {
                return this.product;
            }
            set
            {
                this.product = value;
                OnPropertyChanged("Product");
            }
        }

        public Info HwVersion
        {
            get { return this.hwVersion; }
            set
            {
                this.hwVersion = value;
                OnPropertyChanged("HwVersion");
            }
        }

        public byte HwVersionMinor // x.X
        {
            // Id is parsed as a decimal int and split into bytes, so "258" is 0x0102: major 1,
            // minor 2, "Rev 1.2". A non-numeric Id throws FormatException.
            get { return (byte)(int.Parse(this.hwVersion.Id) & 0xFF);  }
        }
        public byte HwVersionMajor //X.x
        {
            get { return (byte)(int.Parse(this.hwVersion.Id) >> 8);    }
        }

        public bool SupportsNewHwVersionFormat
        {
            get
            {
                return HwVersionMajor != 0;
            }
        }

        public string HwVersionString 
        {
            get
            {
                // A zero high byte means the whole Id is looked up as a DeviceLookup record id.
                if (!SupportsNewHwVersionFormat)
                {
                    return DeviceLookup.DeviceRecords.GetRecordNameById(int.Parse(this.HwVersion.Id)); 
                }
                else
                {
                    return $"Rev {HwVersionMajor}.{HwVersionMinor}";
                }
            }
        }

        public Info Variant
        {
            get { return this.variant; }
            set
            {
                this.variant = value;
                OnPropertyChanged("Variant");
            }
        }

        public string FWV1
        {
            get
            {
                return this.fw1;
            }
            set
            {
                this.fw1 = value;
                OnPropertyChanged("FWV1");
            }
        }

        public string FWV2
        {
            get
            {
                return this.fw2;
            }
            set
            {
                this.fw2 = value;
                OnPropertyChanged("FWV2");
            }
        }

        public string FirmwareVersion
        {
            get
            {
                // Null unless both parts are present; "1" and "5" give "1.5".
                if(string.IsNullOrWhiteSpace(this.fw1) || string.IsNullOrWhiteSpace(this.fw2))
                {
                    return null;
                }
                return $"{this.fw1}.{this.fw2}";
            }
        }

        /// <summary>
        /// List of HEX record strings
        /// </summary>
        public List<string> HEX
        {
            get
            {
                return this.hexData;
            }
            set
            {
                // Unlike the other setters, this one raises no PropertyChanged.
                this.hexData = value;
            }
        }
        #endregion

        public MSF()
        {
            // Empty Info objects and an empty list let a new MSF report Loaded as false instead of
            // failing on null before any JSON is applied.
            this.product = new Info();
            this.hwVersion = new Info();
            this.variant = new Info();
            this.HEX = new List<string>();
        }

        public string GetConfiguration()
        {
            // Each Id must fit in a ushort; variant "10" and product "20" give "000A0014", the
            // layout DeviceInfo.SetConfiguration reads.
            return ushort.Parse(this.variant.Id).ToString("X4") +
                   ushort.Parse(this.product.Id).ToString("X4");
        }
        public string GetHwVersion()
        {
            // A fixed "006" prefix followed by four hex digits, so Id "258" gives "0060102".
            return "006" + ushort.Parse(this.hwVersion.Id).ToString("X4");
        }

        public class Info : ModelBase
        {
            private string id;
            private string name;

            public string Id
            {
                get { return this.id; }
                set
                {
                    this.id = value;
                    this.OnPropertyChanged("Id");
                }
            }
            public string Name
            {
                get { return this.name; }
                set
                {
                    this.name = value;
                    this.OnPropertyChanged("Name");
                }
            }
        }

        public static MSF Parse(string data)
        {
            // Decryption runs first, so the input must be in encrypted form, and the resulting
            // JSON must use these property names.
            return JsonConvert.DeserializeObject<MSF>(RijndaelHelper.Decrypt(data));
        }
    }
}
