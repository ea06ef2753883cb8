/*
 * Loads a Bluetooth beacon scanner from a separate assembly at run time and turns its raw
 * advertisements into device-detected events. On Windows 10 or later, the singleton's constructor
 * loads iBeaconScanDll.dll by reflection, binds two static handlers to the scanner's events,
 * initializes the scanner and passes a company ID to it. Each advertisement is checked against a
 * fixed 16-byte identifier. On a match, four further payload bytes are unscrambled by bit
 * rotations into an IPv4 string that BeaconDetected reports. StartBeaconScan and StopBeaconScan
 * call through cached MethodInfo objects and report failures as false.
 */
using System;
using ConfigApp.Utils;
using System.Reflection;

namespace ConfigApp.Model
{
    public class iBeaconDetectManager
    {
        //Events
        public event EventHandler<BeaconDetectedEventArgs> BeaconDetected;
        public event EventHandler<EventArgs> BluetoothTurnedOff;
        public event EventHandler<EventArgs> BluetoothIsRunning;

        /// <summary>
        /// Compared with a Guid built from payload bytes 2 to 17 by Guid(byte[]), which reads the
        /// first three Guid fields little-endian.
        /// </summary>
        private static Guid EEDIIbaseGuid = new Guid("b56dc5e2-fbdf-d248-b060-d0f5a71096e0");
        //Instance
        private static iBeaconDetectManager _engine = null;

        /// <summary>
        /// These reflection members stay null below Windows 10 or when loading fails, so later
        /// calls through them throw and are caught by the callers.
        /// </summary>
        private object _iBeaconScannerClassObj;
        MethodInfo _Initialize;
        MethodInfo _StartScanAsync;
        MethodInfo _StopScanAsync;
        MethodInfo _IsRunning;
        MethodInfo _SetCompanyID;
        EventInfo _iBeaconDetected;
        EventInfo _bluetoothTurnedOff;
        public static iBeaconDetectManager Instance
        {
            get
            {
                if (_engine == null)
                {
                    _engine = new iBeaconDetectManager();
                }

                return _engine;
            }
        }

        /// <summary>
        /// On older Windows the scanner is never loaded; the instance still exists, but no handler
        /// is bound, so its detection events never fire.
        /// </summary>
        private iBeaconDetectManager()
        {
            if (!OSUtil.IsWindows10OrGreater)
            {
                return;
            }

            Initialize();
        }

        private bool Initialize()
        {
            bool result = false;
            try
            {
                string dllName = "iBeaconScanDll.dll";   // 指定要加載的dll名稱
                // The DLL is taken from the application's base directory; a missing file throws
                // and leaves the manager without a scanner.
                Assembly assembly = Assembly.LoadFrom(AppDomain.CurrentDomain.BaseDirectory + dllName);
                Type type = assembly.GetType("iBeaconScanDll.iBeaconScanner");           // 指定類名，例如 "Namespace.DllClass"
                _iBeaconScannerClassObj = Activator.CreateInstance(type); // 實例化該類

                _StartScanAsync = type.GetMethod("StartScanAsync");
                _StopScanAsync = type.GetMethod("StopScanAsync");
                _Initialize = type.GetMethod("Initialize");
                _IsRunning = type.GetMethod("IsRunning");
                _iBeaconDetected = type.GetEvent("iBeaconDetected");

                _SetCompanyID = type.GetMethod("SetCompanyID");

                Type[] paramTypes = { typeof(object), typeof(EventArgs) };
                // GetMethod with a name and parameter types finds public members only, so the
                // handlers must stay public. Because they are static, they bind with a null
                // target.
                MethodInfo handlerMethod = this.GetType().GetMethod("Scanner_iBeaconDetected", paramTypes);
                // Binding the (object, EventArgs) handler to the scanner's own delegate type
                // relies on parameter contravariance, so the scanner's event args must derive from
                // EventArgs. Their properties are then read by reflection.
                Delegate handler = Delegate.CreateDelegate(_iBeaconDetected.EventHandlerType, null, handlerMethod);

                _iBeaconDetected.AddEventHandler(_iBeaconScannerClassObj, handler);

                _bluetoothTurnedOff = type.GetEvent("BluetoothTurnedOff");
                MethodInfo turnedOffMethod = this.GetType().GetMethod("Bluetooth_TurnedOff", paramTypes);
                Delegate turnedOffHandler = Delegate.CreateDelegate(_bluetoothTurnedOff.EventHandlerType, null, turnedOffMethod);
                _bluetoothTurnedOff.AddEventHandler(_iBeaconScannerClassObj, turnedOffHandler);

                _Initialize.Invoke(_iBeaconScannerClassObj, null);

                _SetCompanyID.Invoke(_iBeaconScannerClassObj, new object[] { (UInt16)0x059E });

                result = true;
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns true once the scanner's method returns without throwing. Its return value is
        /// discarded, so a failure later in the asynchronous scan is not reported here. Before a
        /// successful Initialize, the null MethodInfo makes this return false.
        /// </summary>
        public bool StartBeaconScan()
        {
            LogUtil.DebugMethodEnter();
            bool isSuccess = false;
            try
            {
                //以非同步的形式開啟線程
                _StartScanAsync.Invoke(_iBeaconScannerClassObj, null);
                isSuccess = true;
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }
            LogUtil.DebugMethodExit();
            return isSuccess;
        }

        /// <summary>
        /// Mirrors StartBeaconScan, including returning false when the scanner was never loaded.
        /// </summary>
        public bool StopBeaconScan()
        {
            LogUtil.DebugMethodEnter();
            bool isSuccess = false;
            try
            {
                _StopScanAsync.Invoke(_iBeaconScannerClassObj, null);
                isSuccess = true;
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }
            LogUtil.DebugMethodExit();
            return isSuccess;
        }

        /// <summary>
        /// Called by the scanner for every advertisement. It is static because it is bound with a
        /// null target, and it reaches the manager through _engine.
        /// </summary>
        public static void Scanner_iBeaconDetected(object sender, EventArgs args)
        {
            try
            {
                if (_engine.BeaconDetected != null)
                {
                    string name = Convert.ToString(args.GetType().GetProperty("Name").GetValue(args, null));
                    // This is an unboxing cast: Rssi must be boxed as exactly short, otherwise the
                    // cast throws and the catch below drops the advertisement.
                    short rssi = (short)args.GetType().GetProperty("Rssi").GetValue(args, null);
                    byte[] payload = (byte[])args.GetType().GetProperty("PayloadData").GetValue(args, null);

                    // The length check covers the highest index read below, 21. Shorter payloads
                    // are ignored but still trigger BluetoothIsRunning.
                    if (payload.Length >= 23)
                    {
                        byte[] guidBytes = new byte[16];
                        for (int i = 0; i < guidBytes.Length; i++)
                        {
                            guidBytes[i] = payload[i + 2];
                        }
                        if (new Guid(guidBytes) == EEDIIbaseGuid)
                        {
                            // Bytes 18 to 21 carry the scrambled address and are passed in payload
                            // order.
                            string ipString = DecryptIpAddress(new byte[] { payload[18], payload[19], payload[20], payload[21] });
                            // An all-zero result is not reported as a device.
                            if (!"0.0.0.0".Equals(ipString))
                            {
                                BeaconDetectedEventArgs eventArg = new BeaconDetectedEventArgs(name, rssi, DEVICE_TYPE.EEDII, ipString);
                                _engine.BeaconDetected(_engine, eventArg);
                            }
                        }
                    }
                }

                // Fires for every advertisement that reaches this handler, matched or not, and
                // even when BeaconDetected has no subscribers.
                if (_engine.BluetoothIsRunning != null)
                {
                    _engine.BluetoothIsRunning(_engine, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }
        }

        /// <summary>
        /// Relays the scanner's turned-off event. Unlike the detection handler it has no try/catch,
        /// so an exception from a subscriber propagates into the scanner.
        /// </summary>
        public static void Bluetooth_TurnedOff(object sender, EventArgs args)
        {
            if (_engine.BluetoothTurnedOff != null)
            {
                _engine.BluetoothTurnedOff(_engine, new EventArgs());
            }
        }

        /// <summary>
        /// Queries WMI for a system driver named BthLEEnum. It returns true when at least one
        /// matches, and false when none does or the query fails.
        /// </summary>
        public bool IsBleDriverExist()
        {
            bool isDriverExist = false;
            try
            {
                using System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_SystemDriver WHERE Name='BthLEEnum'");
                using System.Management.ManagementObjectCollection col = searcher.Get();
                if (col.Count > 0)
                {
                    isDriverExist = true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Exception(ex);
            }

            return isDriverExist;
        }

        /// <summary>
        /// 使用Circular shift解碼Beacon IP
        /// </summary>
        static string DecryptIpAddress(byte[] bytesData)
        {
            // Reads the four bytes as a big-endian uint whatever the host order, so bytesData[0]
            // becomes the most significant byte.
            uint data = 0;
            if (BitConverter.IsLittleEndian)
            {
                data = BitConverter.ToUInt32(new byte[] { bytesData[3], bytesData[2], bytesData[1], bytesData[0] }, 0);
            }
            else
            {
                data = BitConverter.ToUInt32(bytesData, 0);
            }

            // Rotates the whole 32-bit value left by 5 before splitting it; for example,
            // 0x80000000 becomes 0x00000010, with the top bit wrapping to bit 4.
            byte[] ipBytes = BitConverter.GetBytes(CircularShiftLeft(data, 5));
            // IP accord with network byte order
            string result;
            // GetBytes returns host order, so on little-endian index 3 holds the most significant
            // byte. Both branches emit the most significant byte first, rotating the octets right
            // by 2, 3, 2 and 3 bits.
            if (BitConverter.IsLittleEndian)
            {
                result = $"{CircularShiftRight(ipBytes[3], 2)}.{CircularShiftRight(ipBytes[2], 3)}.{CircularShiftRight(ipBytes[1], 2)}.{CircularShiftRight(ipBytes[0], 3)}";
            }
            else
            {
                result = $"{CircularShiftRight(ipBytes[0], 2)}.{CircularShiftRight(ipBytes[1], 3)}.{CircularShiftRight(ipBytes[2], 2)}.{CircularShiftRight(ipBytes[3], 3)}";
            }

            return result;
        }

        /// <summary>
        /// The shifts happen in int, so data &lt;&lt; (8 - bits) can run past 8 bits; the byte cast
        /// drops those bits and leaves the rotation. Example: 0x01 rotated right by 2 gives 0x40,
        /// and bits of 0 or 8 return data unchanged.
        /// </summary>
        private static byte CircularShiftRight(byte data, int bits)
        {
            if (0 <= bits && bits <= 8)
            {
                return (byte)((data >> bits) | (data << (8 - bits)));
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        private static byte CircularShiftLeft(byte data, int bits)
        {
            if (0 <= bits && bits <= 8)
            {
                return (byte)((data << bits) | (data >> (8 - bits)));
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// For uint, C# masks the shift count to 5 bits, so at bits 0 or 32 one term shifts by 32,
        /// which acts as 0, and the result equals data.
        /// </summary>
        private static uint CircularShiftLeft(uint data, int bits)
        {
            if (0 <= bits && bits <= 32)
            {
                return ((data << bits) | (data >> (32 - bits)));
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Payload carries the decoded IPv4 address string, not raw payload bytes, as built by
    /// Scanner_iBeaconDetected.
    /// </summary>
    public class BeaconDetectedEventArgs : EventArgs
    {
        public string Name { get; set; }
        public short Rssi { get; set; }
        public DEVICE_TYPE Type { get; set; }
        public string Payload { get; set; }

        public BeaconDetectedEventArgs(string name, short rssi, DEVICE_TYPE type, string payload)
        {
            Name = name;
            Rssi = rssi;
            Type = type;
            Payload = payload;
        }
    }
}
