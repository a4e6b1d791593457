using System;
using System.IO;

namespace IxbeNia.DeviceLookup
{
    /// <summary>
    /// Names of the old-format hardware versions, read from DeviceRecords.csv beside the program:
    /// one "id;name" record a line.
    /// </summary>
    public static class DeviceRecords
    {
        public const string FileName = "DeviceRecords.csv";

        /// <summary>
        /// Null when no record has the id.
        /// </summary>
        public static string GetRecordNameById(int id)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName)))
            {
                string[] record = line.Split(';');
                if (record[0] == id.ToString())
                {
                    return record[1];
                }
            }
            return null;
        }
    }
}
