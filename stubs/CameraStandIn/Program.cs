/*
 * Starts the camera stand-in (see Camera.cs) until Ctrl+C or SIGTERM.
 * Options: --port N (443), --name NAME, --sn SERIAL, --tracking-mode MODE (a mode other than "off").
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CameraStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 443;
            string name = "Camera Stand-in";
            string sn = "STANDIN0001";
            string trackingMode = "speaker";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--name": name = args[i + 1]; break;
                    case "--sn": sn = args[i + 1]; break;
                    case "--tracking-mode": trackingMode = args[i + 1]; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }

            Camera camera = new Camera(port, name, sn, trackingMode);
            camera.Start();
            Console.WriteLine("Camera stand-in {0} (SN {1}) on https port {2}, advertised as _eedii._tcp; Ctrl+C stops.", name, sn, port);

            ManualResetEventSlim stop = new ManualResetEventSlim();
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); }))
            {
                stop.Wait();
            }
            camera.Stop();
        }
    }
}
