/*
 * Feeds hand-built beacon payloads into iBeaconDetectManager's scanner callback and checks which
 * ones raise BeaconDetected and what address, type, name and signal strength they report. Payload
 * builds the encoded bytes; Scan subscribes, invokes the callback and collects the events.
 */
using System;
using System.Collections.Generic;
using ConfigApp.Model;
using Xunit;

namespace ConfigApp.Tests
{
    public class iBeaconTests
    {
        private static readonly Guid EEDIIBaseGuid = new Guid("b56dc5e2-fbdf-d248-b060-d0f5a71096e0");

        // What the scanner DLL hands to Scanner_iBeaconDetected.
        public class ScannerArgs : EventArgs
        {
            public string Name { get; set; }
            public short Rssi { get; set; }
            public byte[] PayloadData { get; set; }
        }

        private static byte RotateLeft(byte value, int bits)
        {
            // Rotates the 8 bits left; 200 rotated by 2 becomes 35, as its top two bits wrap to
            // the bottom.
            return (byte)((value << bits) | (value >> (8 - bits)));
        }

        // Bytes 2-17 carry the UUID and bytes 18-21 the camera's address, encoded as the camera
        // sends it: each octet rotated left by 2 or 3 bits, the whole word rotated right by 5.
        private static byte[] Payload(Guid uuid, byte[] ip, int length = 23)
        {
            uint word = (uint)(RotateLeft(ip[0], 2) << 24 | RotateLeft(ip[1], 3) << 16 | RotateLeft(ip[2], 2) << 8 | RotateLeft(ip[3], 3));
            // Rotates the packed 32-bit word right by 5, moving its low five bits to the top.
            word = (word >> 5) | (word << 27);
            byte[] payload = new byte[length];
            Array.Copy(uuid.ToByteArray(), 0, payload, 2, 16);
            // Math.Min trims the address when the payload ends before byte 22; bytes 0 and 1 and
            // any past 21 stay zero.
            Array.Copy(new[] { (byte)(word >> 24), (byte)(word >> 16), (byte)(word >> 8), (byte)word }, 0, payload, 18, Math.Min(4, length - 18));
            return payload;
        }

        private static List<BeaconDetectedEventArgs> Scan(byte[] payload)
        {
            List<BeaconDetectedEventArgs> detected = new List<BeaconDetectedEventArgs>();
            EventHandler<BeaconDetectedEventArgs> onDetected = (sender, e) => detected.Add(e);
            iBeaconDetectManager.Instance.BeaconDetected += onDetected;
            try
            {
                // The list is read right after this call, so the test relies on the event being
                // raised before it returns.
                iBeaconDetectManager.Scanner_iBeaconDetected(null, new ScannerArgs { Name = "camera", Rssi = -61, PayloadData = payload });
            }
            finally
            {
                // Removed in finally so handlers do not pile up on the singleton.
                iBeaconDetectManager.Instance.BeaconDetected -= onDetected;
            }
            return detected;
        }

        [Fact]
        public void BeaconCarriesTheCameraAddress()
        {
            BeaconDetectedEventArgs beacon = Assert.Single(Scan(Payload(EEDIIBaseGuid, new byte[] { 127, 10, 200, 31 })));

            Assert.Equal("127.10.200.31", beacon.Payload);
            Assert.Equal(DEVICE_TYPE.EEDII, beacon.Type);
            Assert.Equal("camera", beacon.Name);
            Assert.Equal(-61, beacon.Rssi);
        }

        [Fact]
        public void OtherBeaconsAreIgnored()
        {
            Assert.Empty(Scan(Payload(Guid.NewGuid(), new byte[] { 127, 10, 200, 31 })));
            Assert.Empty(Scan(Payload(EEDIIBaseGuid, new byte[] { 0, 0, 0, 0 })));
            // A 22-byte payload still holds all four address bytes, so only its length sets it
            // apart.
            Assert.Empty(Scan(Payload(EEDIIBaseGuid, new byte[] { 127, 10, 200, 31 }, 22)));
        }
    }
}
