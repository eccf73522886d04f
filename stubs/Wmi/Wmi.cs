// Stand-in for WMI (System.Management) and the BMC behind Microsoft_IPMI, which can't be had off
// Windows: only the members that the plugins call. The machine it serves is a plain text file
// named by the environment variable WMI_MACHINE, read at each Get(): one instance a line, its
// class and then Property=Value pairs; "#" starts a comment. A "Drive Bus= Device= Function=
// DriveIndex= SlotIndex=" line maps a PCI address to a drive and slot on the Microsoft_IPMI
// above it. No variable or no file means no instances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class InvokeMethodOptions
    {
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
            set { Properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;
        internal Bmc Bmc;

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (Bmc == null || methodName != "RequestResponse")
            {
                throw new NotSupportedException(ClassName + " has no method " + methodName + ".");
            }
            return Bmc.RequestResponse(inParameters);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> mObjects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            mObjects = objects;
        }

        public int Count
        {
            get { return mObjects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return mObjects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string mQuery;

        public ManagementObjectSearcher(string queryString)
        {
            mQuery = queryString;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            Match query = Regex.Match(mQuery, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(\S+))?", RegexOptions.IgnoreCase);
            List<ManagementObject> found = new List<ManagementObject>();
            string path = Environment.GetEnvironmentVariable("WMI_MACHINE");
            Bmc bmc = null;

            foreach (string line in string.IsNullOrEmpty(path) || !File.Exists(path) ? new string[0] : File.ReadAllLines(path))
            {
                string[] words = line.Split(new[] { '#' })[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                ManagementObject instance = new ManagementObject { ClassName = words[0] };
                foreach (string[] property in words.Skip(1).Select(w => w.Split(new[] { '=' }, 2)))
                {
                    instance[property[0]] = property[1];
                }
                if (instance.ClassName == "Microsoft_IPMI")
                {
                    instance.Bmc = bmc = new Bmc(Bmc.Number(instance["BMCAddress"]));
                }
                else if (instance.ClassName == "Drive")
                {
                    bmc.Drives.Add(new[] { "Bus", "Device", "Function", "DriveIndex", "SlotIndex" }.Select(p => Bmc.Number(instance[p])).ToArray());
                }

                object value;
                if (instance.ClassName == query.Groups[1].Value && (!query.Groups[2].Success
                    || instance.Properties.TryGetValue(query.Groups[2].Value, out value) && value.Equals(query.Groups[3].Value)))
                {
                    found.Add(instance);
                }
            }
            return new ManagementObjectCollection(found);
        }
    }

    /// <summary>
    /// The BMC behind one Microsoft_IPMI instance: answers the two OEM storage commands of net
    /// function 0x30 from its drive map and its bays, and prints each LED change.
    /// </summary>
    internal class Bmc
    {
        private const byte Done = 0x00;
        private const byte InvalidCommand = 0xC1;
        private const byte InvalidData = 0xCC;

        private readonly int mAddress;
        private readonly byte[] mBays = new byte[8];
        internal readonly List<int[]> Drives = new List<int[]>();

        internal Bmc(int address)
        {
            mAddress = address;
        }

        internal static int Number(object text)
        {
            string s = (string)text;
            return Convert.ToInt32(s, s.StartsWith("0x") ? 16 : 10);
        }

        internal ManagementBaseObject RequestResponse(ManagementBaseObject request)
        {
            byte[] response = new byte[0];
            byte code = Answer(Convert.ToInt32(request["NetworkFunction"]), Convert.ToInt32(request["Command"]), (byte[])request["RequestData"], ref response);
            ManagementBaseObject result = new ManagementBaseObject();
            result["CompletionCode"] = code;
            result["ResponseData"] = response;
            result["ResponseDataSize"] = (uint)response.Length;
            return result;
        }

        private byte Answer(int netFn, int command, byte[] data, ref byte[] response)
        {
            if (netFn != 0x30)
            {
                return InvalidCommand;
            }
            if (command == 0xD5 && data.Length >= 8 && data[0] == 0x01 && data[1] == 0x07)
            {
                // Get drive map: bytes 8 and 9 of the reply are the drive and slot, 0xFF if unmapped.
                int[] drive = Drives.FirstOrDefault(d => d[0] == data[6] && (d[1] << 3 | d[2]) == data[7]);
                response = new byte[10];
                response[8] = (byte)(drive == null ? 0xFF : drive[3]);
                response[9] = (byte)(drive == null ? 0xFF : drive[4]);
                return Done;
            }
            if (command == 0xD5 && data.Length >= 12 && data[0] == 0x00 && data[1] == 0x04)
            {
                // Set drive status: the LED mask of a mapped drive and slot.
                if (!Drives.Any(d => d[3] == data[8] && d[4] == data[9]))
                {
                    return InvalidData;
                }
                Console.WriteLine("BMC 0x{0:X2}: drive {1} slot {2} LEDs 0x{3:X4}", mAddress, data[8], data[9], data[10] | data[11] << 8);
                return Done;
            }
            if (command == 0x70 && data.Length >= 2 && data[0] == 0x6C && data[1] == 0x00)
            {
                // Bay status: the pattern last set on each bay.
                response = (byte[])mBays.Clone();
                return Done;
            }
            if (command == 0x70 && data.Length >= 5 && data[0] == 0x6C && data[1] == 0x01 && data[2] == 0x00)
            {
                if (data[3] >= mBays.Length)
                {
                    return InvalidData;
                }
                mBays[data[3]] = data[4];
                Console.WriteLine("BMC 0x{0:X2}: bay {1} pattern 0x{2:X2}", mAddress, data[3], data[4]);
                return Done;
            }
            return InvalidCommand;
        }
    }
}
