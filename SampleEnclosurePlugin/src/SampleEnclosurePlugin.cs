/*
 * Drives drive-slot LEDs through a baseboard management controller, sending raw IPMI requests via
 * the WMI Microsoft_IPMI class and its RequestResponse method. The constructor locates the single
 * IPMI instance at the fixed responder address and creates the per-slot history list; both must
 * succeed before Blink can do anything. Blink first asks the controller which drive and slot sit
 * at a PCI bus/device/function, then builds a set-drive-status request from that answer. The LED
 * bits are derived by GetBlinkMask, which keeps one LedEvent per slot so that a locate request and
 * the last status request are combined rather than overwriting each other.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using IAStorEnclosurePlugin;

namespace SampleEnclosurePlugin
{
    /// <summary>
    /// Per-slot memory keyed by bus, device and function: the last non-locate state and whether
    /// locate is currently on. A new entry starts with the enum's zero value, which as a table
    /// index selects entry 0, plain Online.
    /// </summary>
    public class LedEvent
    {
        private BlinkState mState;

        public BlinkState LastState
        {
            get
            {
                return mState;
            }
            set
            {
                mState = value;
            }
        }

        private bool mLocate;

        public bool LocateActive
        {
            get
            {
                return mLocate;
            }
            set
            {
                mLocate = value;
            }
        }

        private byte mBus;

        public byte Bus
        {
            get
            {
                return mBus;
            }
            set
            {
                mBus = value;
            }
        }

        private byte mDevice;

        public byte Device
        {
            get
            {
                return mDevice;
            }
            set
            {
                mDevice = value;
            }
        }

        private byte mFunction;

        public byte Function
        {
            get
            {
                return mFunction;
            }
            set
            {
                mFunction = value;
            }
        }

        public LedEvent(byte SlotBus, byte SlotDevice, byte SlotFunction)
        {
            this.LastState = default(BlinkState);
            this.LocateActive = false;
            this.Bus = SlotBus;
            this.Device = SlotDevice;
            this.Function = SlotFunction;
        }
    }

    public class SampleEnclosurePlugin : LedEnclosurePlugin
    {
        /// <summary>
        /// Length of the set-drive-status request; bytes past 0x0B are left zero.
        /// </summary>
        private const int OemCmdSize = 20;
        /// <summary>
        /// Used both to filter the WMI query in LoadInstance and as the responder address of every
        /// request.
        /// </summary>
        private const ulong OemBMCAddress = 0x20;
        private const byte OemNetFn = 0x30;
        private const byte OemStorageCmd = 0xD5;
        private const byte OemStorageGetDrvMap = 0x07;
        private const byte OemStorageSetDrvStatus = 0x04;

        private ManagementObject mBmcDevice;
        private List<LedEvent> mLastLedEvent;

        private enum SampleLedValue : ulong
        {
            eLedPresent = 0x01,
            eLedOnline = 0x02,
            eLedHotSpare = 0x04,
            eLedIdentify = 0x08,
            eLedRebuilding = 0x10,
            eLedFault = 0x20,
            eLedPredict = 0x40,
            eLedCriticalArray = 0x200,
            eLedFailedArray = 0x400
        }

        /// <summary>
        /// Indexed directly by the numeric value of a BlinkState, so the order of entries must
        /// follow that enum; every entry includes Online.
        /// </summary>
        private SampleLedValue[] OemBlinkMask = new SampleLedValue[9]
        {
            SampleLedValue.eLedOnline,
            SampleLedValue.eLedOnline | SampleLedValue.eLedIdentify,
            SampleLedValue.eLedOnline,
            SampleLedValue.eLedOnline | SampleLedValue.eLedFault,
            SampleLedValue.eLedOnline | SampleLedValue.eLedRebuilding,
            SampleLedValue.eLedOnline | SampleLedValue.eLedHotSpare,
            SampleLedValue.eLedOnline | SampleLedValue.eLedPredict,
            SampleLedValue.eLedOnline | SampleLedValue.eLedCriticalArray,
            SampleLedValue.eLedOnline | SampleLedValue.eLedFailedArray
        };

        /// <summary>
        /// mBmcDevice is always null at this point, so LoadInstance always runs; a failed load is
        /// only logged, and the object stays usable but Blink returns false.
        /// </summary>
        public SampleEnclosurePlugin()
        {
            if (mBmcDevice == null)
            {
                if (!LoadInstance())
                {
                    Console.WriteLine("Plugin load failed.");
                }
            }
        }


        /// <summary>
        /// Finds or creates the slot's LedEvent and updates it before building the mask, so the
        /// call changes stored state even if indexing later fails.
        /// </summary>
        private UInt64 GetBlinkMask(BlinkState State, byte Bus, byte Device, byte Function)
        {
            var requestedSlots = mLastLedEvent.Where(t => t.Bus == Bus && t.Device == Device && t.Function == Function);
            LedEvent currentSlot = null;

            if (requestedSlots.Count() == 0)
            {
                currentSlot = new LedEvent(Bus, Device, Function);
                mLastLedEvent.Add(currentSlot);
            }
            else
            {
                currentSlot = requestedSlots.First();
            }

            UInt64 Mask = 0x00;

            try
            {
                // Locate on/off only flips the flag and keeps the stored status bits; any other
                // state replaces the stored status and re-adds the locate bits while locate is
                // active. For instance, with the stored state selecting 0x22 (Online|Fault) and
                // State selecting 0x0A (Online|Identify), the result is 0x2A.
                switch (State)
                {
                    case BlinkState.On:
                        currentSlot.LocateActive = true;
                        Mask = (UInt64)OemBlinkMask[(UInt64)currentSlot.LastState];
                        break;
                    case BlinkState.Off:
                        currentSlot.LocateActive = false;
                        Mask = (UInt64)OemBlinkMask[(UInt64)currentSlot.LastState];
                        break;
                    default:
                        currentSlot.LastState = State;
                        if (currentSlot.LocateActive)
                        {
                            Mask = (UInt64)OemBlinkMask[(UInt64)BlinkState.On];
                        }
                        break;
                }
                // OR-ing in the requested state's own entry is what adds the locate bits for On
                // and the new status bits for other states.
                Mask |= (UInt64)OemBlinkMask[(UInt64)State];
            }
            catch (Exception ex)
            {
                Console.WriteLine("Invalid state value : " + ex.Message + ".");
            }

            return Mask;
        }

        public override String Name
        {
            get
            {
                return "Sample LED plugin";
            }
        }

        /// <summary>
        /// Drive-map lookup request; the last byte packs the PCI device into the upper five bits
        /// and the function into the lower three, so device 3, function 1 gives 0x19.
        /// </summary>
        public byte[] BuildDrvMapCmdBuffer(byte Bus, byte Device, byte Function)
        {
            UInt64 numBytes = 0x08;
            byte[] cmdBuffer = new byte[numBytes];
            byte devFn = (byte)(((Device & 0x1F) << 3) | (Function & 0x7));

            cmdBuffer[0x00] = 0x01;
            cmdBuffer[0x01] = OemStorageGetDrvMap;
            cmdBuffer[0x02] = 0x06;
            cmdBuffer[0x03] = 0x00;
            cmdBuffer[0x04] = 0x00;
            cmdBuffer[0x05] = 0x00;
            cmdBuffer[0x06] = Bus;
            cmdBuffer[0x07] = devFn;

            return cmdBuffer;
        }

        /// <summary>
        /// Every request uses the same OEM command, network function and LUN 0; only the data bytes
        /// differ between the two request kinds.
        /// </summary>
        private ManagementBaseObject SendCmd(byte[] cmd)
        {
            ManagementBaseObject inParams = mBmcDevice.GetMethodParameters("RequestResponse");
            inParams["Command"] = OemStorageCmd;                //Command to be sent
            inParams["NetworkFunction"] = OemNetFn;            //Network function of the command
            inParams["Lun"] = 0;                //LUN of the command
            inParams["RequestData"] = cmd;
            inParams["RequestDataSize"] = cmd.Length;
            inParams["ResponderAddress"] = OemBMCAddress;

            ManagementBaseObject outParams = mBmcDevice.InvokeMethod("RequestResponse", inParams, null);

            // Only completion code 0 counts as success and yields the output parameters; any other
            // code yields null, which Blink treats as failure.
            if (Int32.Parse(outParams["CompletionCode"].ToString()) == 0)
            {
                return outParams;
            }

            return null;
        }

        /// <summary>
        /// Two round trips: first the drive map lookup, then the LED command built from its
        /// response.
        /// </summary>
        public override bool Blink(BlinkState State, byte Bus, byte Device, byte Function)
        {
            if (mBmcDevice == null)
            {
                Console.WriteLine("No led BMC device.");
                return false;
            }

            Console.WriteLine("Blink: state: " + State + " Bus: " + Bus);

            ManagementBaseObject outParams = null;
            byte[] cmdBuffer = BuildDrvMapCmdBuffer(Bus, Device, Function);

            if (cmdBuffer == null)
            {
                Console.WriteLine("Failed to build cmd.");
                return false;
            }

            outParams = SendCmd(cmdBuffer);
            if (outParams == null)
            {
                Console.WriteLine("Failed to send device map cmd.");
                return false;
            }

            // The drive-map response is passed unchanged; the blink builder reads the drive and
            // slot index from it.
            cmdBuffer = BuildBlinkCmdBuffer(State, Bus, Device, Function, (byte[])outParams["ResponseData"]);
            if (cmdBuffer == null)
            {
                Console.WriteLine("Failed to build blink cmd.");
                return false;
            }

            outParams = SendCmd(cmdBuffer);
            if (outParams == null)
            {
                Console.WriteLine("Failed to send cmd.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// drvMapResp must have at least ten bytes, because bytes 0x08 and 0x09 are read before any
        /// check.
        /// </summary>
        public byte[] BuildBlinkCmdBuffer(BlinkState State, byte Bus, byte Device,byte Function, byte[] drvMapResp)
        {
            byte[] cmdBuffer = new byte[OemCmdSize];

            byte drvIndex = drvMapResp[0x08];
            byte slotIndex = drvMapResp[0x09];

            // 0xFF in either index means the controller has no drive for this PCI address;
            // returning here also leaves the slot's LedEvent untouched, since GetBlinkMask has not
            // run yet.
            if (drvIndex == 0xFF || slotIndex == 0xFF)
            {
                return null;
            }

            UInt64 LedMask = GetBlinkMask(State, Bus, Device, Function);

            if (cmdBuffer.Length < OemCmdSize)
            {
                Console.WriteLine("Invalid message size.");
                return null;
            }

            cmdBuffer[0x00] = 0x00;
            cmdBuffer[0x01] = OemStorageSetDrvStatus;
            cmdBuffer[0x02] = 0x0E;
            cmdBuffer[0x03] = 0x00;
            cmdBuffer[0x04] = 0x00;
            cmdBuffer[0x05] = 0x00;
            cmdBuffer[0x06] = 0x0E;
            cmdBuffer[0x07] = 0x00;
            cmdBuffer[0x08] = drvIndex;
            cmdBuffer[0x09] = slotIndex;
            // The mask is split little-endian over two bytes, so 0x202 becomes 0x02 then 0x02;
            // bits above the sixteenth are dropped, and no table entry sets them.
            cmdBuffer[0x0A] = (byte)(LedMask & 0xFF);
            cmdBuffer[0x0B] = (byte)(LedMask >> 8);

            return cmdBuffer;
        }

        private bool LoadInstance()
        {
            try
            {
                // The ulong address is concatenated in decimal, so the filter reads BMCAddress=32.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM Microsoft_IPMI where BMCAddress=" + OemBMCAddress);

                ManagementObjectCollection ipmiInstances = searcher.Get();

                /* The BMC address is hard coded to keep this sample plugin simple */
                if (ipmiInstances.Count != 1)
                {
                    Console.WriteLine("Invalid enclosure count.");
                    return false;
                }

                // Runs at most once here, because the count was checked to be one.
                foreach (ManagementObject ipmiInstance in ipmiInstances)
                {
                    mBmcDevice = ipmiInstance;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            if (mBmcDevice == null)
            {
                return false;
            }
            // Created only after a device was found, so GetBlinkMask relies on Blink's null-device
            // check having passed first.
            mLastLedEvent = new List<LedEvent>();

            return true;
        }
    }
}
