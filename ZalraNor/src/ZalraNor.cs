/*
 * Drives drive-bay LEDs by sending OEM storage requests to the baseboard management controller
 * through the WMI Microsoft_IPMI class. The constructor looks up the single IPMI instance and
 * stores it in mBmcDevice, which every later command needs. Blink first sends a read request that
 * fills RespBuffer, reads the baseboard product name, and logs the request. It then builds a
 * five-byte command whose last byte encodes the blink state and whose fourth byte maps the Bus
 * argument to a bay index for each board model. SendCmd and ReadCmd wrap the same RequestResponse
 * call, and only ReadCmd keeps the reply data.
 */
using IAStorEnclosurePlugin;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;


namespace ZalraNor
{
    public class ZalraNor : LedEnclosurePlugin
    {
        const int OemCmdSize = 7;
        const ulong OemBMCAddress = 0x20;
        const byte OemNetFn = 0x30;
        const byte OemStorageCmd = 0x70;
        const byte OemStorageGetDrvMap = 0x07;
        const byte OemStorageSetDrvStatus = 0x04;
        string subKey = @"SOFTWARE\ELDETO\Lab8";
        RegistryKey baseRegistryKey = Registry.LocalMachine;

        private ManagementObject mBmcDevice = null;

        String sSource = "JordanP";
        String sLog = "RobinK";
        String sEvent = "SELLEZO Created";

        /// <summary>
        /// Holds the last reply from ReadCmd. When a reply has data, ReadCmd replaces this array
        /// with that reply, so its length then matches the reply rather than 18.
        /// </summary>
        byte[] RespBuffer = new byte[18];
        int DriveBayMask = 0x64;
        int DriveBayMaskInternal = 0x64;
        /// <summary>
        /// Blink sets this to 0 just before testing it, so the X10DRU-i+ mapping always runs.
        /// </summary>
        byte X10DRUSystemID = 0;

        private void WriteTimerTestEntry()
        {
            EventLog.WriteEntry(sSource, "timer test~");
            

        }
        
        /// <summary>
        /// Runs the one-shot timer, loads the BMC instance, and then registers the event source and
        /// writes the creation entry. A failed load is only reported to the debugger, and Blink
        /// checks mBmcDevice again.
        /// </summary>
        public ZalraNor()
        {

            
            // A due time of zero and an infinite period make the callback run once, right away, on
            // a thread-pool thread.
            var timer = new System.Threading.Timer((e) =>
            {
                WriteTimerTestEntry();
            }, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            if (mBmcDevice == null)
            {
                if (LoadInstance() == false)
                {
                    Debug.WriteLine("Plugin load failed.");
                }
            }

            if (!EventLog.SourceExists(sSource))
                EventLog.CreateEventSource(sSource, sLog);
            EventLog.WriteEntry(sSource, sEvent);


        }

        public override string Name
        {
            get
            {
                return @"Sample LED plugin";
            }
        }

        /// <summary>
        /// Execute bmc oem cmd
        /// </summary>
        /// <param name="cmd">Request data bytes.</param>
        /// <returns>The response, or null on failure.</returns>
        private ManagementBaseObject SendCmd(byte[] cmd)
        {
            // Needs a loaded mBmcDevice. Blink checks for it before calling, and ReadCmd checks
            // inside itself.
            ManagementBaseObject oemCmd = mBmcDevice.GetMethodParameters("RequestResponse");
            oemCmd["Command"] = OemStorageCmd;
            oemCmd["NetworkFunction"] = OemNetFn;
            oemCmd["Lun"] = 0;
            oemCmd["RequestData"] = cmd;
            oemCmd["RequestDataSize"] = cmd.Length;
            oemCmd["ResponderAddress"] = OemBMCAddress;
           
            ManagementBaseObject outParams =
                        mBmcDevice.InvokeMethod("RequestResponse", oemCmd, null);
            // The completion code is parsed from its string form, so any numeric type that WMI
            // returns works. IPMI uses zero to mean success.
            if (int.Parse(outParams["CompletionCode"].ToString()) == 0)
            {
                return outParams;
            }

            return null;
        }

        private ManagementBaseObject ReadCmd(byte[] cmd)
        {
            // Byte 4 of RespBuffer acts as a status marker here: 0xFF when there is no device or
            // the call fails, and 0x22 when the call succeeds with an empty reply.
            if (mBmcDevice == null)
            {
                RespBuffer[4] = 0xFF;
                return null;
            }
            
            ManagementBaseObject oemCmd = mBmcDevice.GetMethodParameters("RequestResponse");
            oemCmd["Command"] = OemStorageCmd;
            oemCmd["NetworkFunction"] = OemNetFn;
            oemCmd["Lun"] = 0;
            oemCmd["RequestData"] = cmd;
            oemCmd["RequestDataSize"] = cmd.Length;
            oemCmd["ResponderAddress"] = OemBMCAddress;


            ManagementBaseObject outParams =
                        mBmcDevice.InvokeMethod("RequestResponse", oemCmd, null);
            if (int.Parse(outParams["CompletionCode"].ToString()) == 0)
            {
                uint size = (uint)outParams["ResponseDataSize"];
                if (size != 0)
                {
                    RespBuffer = (Byte[])outParams["ResponseData"];
                }
                else
                {
                    RespBuffer[4] = 0x22;
                }
                return outParams;
            }
            else
            {
                RespBuffer[4] = 0xFF;
            }
            return null;
        }

        public override bool Blink(BlinkState State, Byte Bus, Byte Device, Byte Function)
        {
            ManagementBaseObject outParams = null;
            ulong cmdSize = 5;
            Byte[] Cmd = new byte[cmdSize];

            Cmd[0] = 0x6C;

            Cmd[1] = 0x00;
            Cmd[2] = 0x00;
            Cmd[3] = 0x00;
            Cmd[4] = 0x00;
            // The read runs before logging so that RespBuffer[5] in the log line reflects this
            // reply. Its return value is ignored.
            ReadCmd(Cmd);

            // If several boards are listed, the last Product value wins. If none are listed,
            // sysName stays empty and the default bay mapping below is used.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");
            ManagementObjectCollection baseBoards = searcher.Get();
            string sysName = "";
            foreach (ManagementObject info in baseBoards)
            {
                sysName = (string)info["Product"];
            }
            baseBoards = null;
            searcher = null;

            
            if (!EventLog.SourceExists(sSource))
                EventLog.CreateEventSource(sSource, sLog);
            EventLog.WriteEntry(sSource, sEvent);

            sEvent = sysName + " Blink state: " + State + " Bus: " + Bus + " Device: " + Device + " Function: " + Function + "BayStatus " + RespBuffer[5];
            EventLog.WriteEntry(sSource, sEvent);

            // The device check comes after the logging, so requests are logged even when no BMC
            // was found.
            if (mBmcDevice == null)
            {
                Debug.WriteLine("No led BMC device.");
                return false;
            }
            Cmd[0] = 0x6C;
            // Some states share a code: On and SesFault both send 0x01, and SesIdent and SesOk
            // both send 0x04. Any state not listed sends 0x02.
            switch (State)
            {
                case BlinkState.On:
                    Cmd[4] = 0x01;
                    break;
                case BlinkState.Off:
                    Cmd[4] = 0x00;
                    break;
                case BlinkState.SesFault:
                    Cmd[4] = 0x01;
                    break;
                case BlinkState.SesIdent:
                    Cmd[4] = 0x04;
                    break;
                case BlinkState.SesRebuild:
                    Cmd[4] = 0x03;
                    break;
                case BlinkState.SesOk:
                    Cmd[4] = 0x04;
                    break;
                case BlinkState.SesHotSpare:
                    Cmd[4] = 0x21;
                    break;
                case BlinkState.SesDoNotRemoveOk:
                    Cmd[4] = 0x22;
                    break;
                case BlinkState.SesDoNotRemoveFail:
                    Cmd[4] = 0x23;
                    break;
                default:
                    Cmd[4] = 0x02;
                    break;
            }
            // Byte 1 is 0x01 here, while the earlier read request used 0x00. That byte is the only
            // header difference between the two requests.
            Cmd[1] = 0x01;
            Cmd[2] = 0x00;

            int mappedDevice = 0;
                    // Maps the controller's Bus value to a bay index for each board. For
                    // X10DRU-i+, Bus 5 gives 1, Bus 3 gives 1, and Bus 2 gives 0. For X10DRW-N,
                    // any Bus other than 2 or 3 leaves the index at 0. For other boards, Bus 6
                    // gives (6>>1)-1 = 2.
                    switch (sysName)
                    {
                        case "X10DRU-i+":
                            X10DRUSystemID = 0;
                            if (X10DRUSystemID <= 2)//Only do this for QA system
                            {
                                if (Bus > 3)
                                {
                                    mappedDevice = Bus - 4;
                                }
                                else
                                {
                                    mappedDevice = Bus - 2;
                                }
                            }
                            break;
                        case "X10DDW-iN":
                            switch (Bus)
                            {
                                case 0x01:
                                    mappedDevice = 0x00;
                                    break;
                                case 0x02:
                                    mappedDevice = 0x00;
                                    break;
                                case 0x03:
                                    mappedDevice = 0x01;
                                    break;
                                case 0x82:
                                    mappedDevice = 0x02;
                                    break;
                                case 0x83:
                                    mappedDevice = 0x00;
                                    break;
                                case 0x84:
                                    mappedDevice = 0x03;
                                    break;
                                default:
                                    mappedDevice = 0x00;
                                    break;
                            }
                            break;
                        case "X10DRW-N":
                            switch (Bus)
                            {
                                case 0x02:
                                    mappedDevice = 0x01;
                                    break;
                                case 0x03:
                                    mappedDevice = 0x00;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        default:
                            //mdf-patch won't set bus
                            mappedDevice = (Bus >> 1) - 1;
                            break;
                    }
            // The cast keeps only the low eight bits, so a negative index such as -2 becomes 254.
            Cmd[3] = (byte)mappedDevice;

            // Blink returns true only when the BMC reports completion code zero.
            outParams = SendCmd(Cmd);
            if (outParams == null)
            {
                Debug.WriteLine("Failed to send cmd.");
                return false;
            }
            return true;
        }

        private bool LoadInstance()
        {
            ManagementObjectSearcher mos = null;
            ManagementObjectCollection moc = null;

            try
            {
                // construct query
                mos = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM Microsoft_IPMI where BMCAddress=" + OemBMCAddress);
                moc = mos.Get();

                // Exactly one matching instance is required. Zero matches or several matches both
                // leave mBmcDevice unset.
                if (moc.Count != 1)
                {
                    Debug.WriteLine("Invalid enclosure count.");
                    return false;
                }

                foreach (ManagementObject devInstance in moc)
                {
                    mBmcDevice = devInstance;
                }
               
            }
            catch (Exception e)
            {
                // Query errors are only written to the debugger. The result then depends on
                // whether mBmcDevice was set before the failure.
                Debug.WriteLine("Error: " + e.Message);
             }

                if (mBmcDevice == null)
                {
                    return false;
                }
                return true;
            }
        }
}
