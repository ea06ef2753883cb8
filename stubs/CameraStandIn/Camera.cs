/*
 * Stand-in for the camera that ConfigApp configures; no real one can be had here. It serves the
 * camera's HTTPS REST API with a self-signed certificate made at start, holds its state in memory
 * (a POST changes what later GETs return), and advertises itself by mDNS as _eedii._tcp.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Makaretu.Dns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CameraStandIn
{
    public class Camera
    {
        private WebApplication m_app;
        private MulticastService m_mdns;
        private ServiceDiscovery m_discovery;

        public int Port { get; }
        // The model string that the app accepts as this kind of camera.
        public string DeviceModel { get; set; } = "EagleEye Director II";
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string SoftwareVersion { get; set; } = "1.0.0";
        public string HardwareVersion { get; set; } = "1";
        public string Mode { get; set; } = "standalone";
        public string TrackingMode { get; set; }
        public string BaseMode { get; set; } = "standalone";
        public string TargetIP { get; set; } = string.Empty;
        public string CodecMode { get; set; } = "Automatic";
        public string TrackingOnOff { get; set; } = "ON";
        public string LastAction { get; private set; }
        public string LastStatus { get; private set; }

        public Camera(int port, string deviceName, string serialNumber, string trackingMode)
        {
            Port = port;
            DeviceName = deviceName;
            SerialNumber = serialNumber;
            TrackingMode = trackingMode;
        }

        public void Start()
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options =>
                options.ListenAnyIP(Port, listen => listen.UseHttps(CreateCertificate())));
            m_app = builder.Build();

            m_app.MapGet("/rest/sysInfo", () => Results.Json(new
            {
                deviceModel = DeviceModel,
                serialNumber = SerialNumber,
                deviceName = DeviceName,
                softwareVersion = SoftwareVersion,
                hardwareVersion = HardwareVersion,
                mode = Mode,
                trackingMode = TrackingMode,
                baseMode = BaseMode,
                targetIP = TargetIP,
            }));
            m_app.MapGet("/rest/codecMode", () => Results.Json(new { codecMode = CodecMode }));
            m_app.MapPost("/rest/codecMode", async (HttpRequest request) =>
            {
                CodecMode = (await ReadBody(request)).GetProperty("codecMode").GetString();
                return Results.Ok();
            });
            m_app.MapGet("/rest/trackingOnOff", () => Results.Json(new { trackingOnOff = TrackingOnOff }));
            m_app.MapPost("/rest/trackingOnOff", async (HttpRequest request) =>
            {
                TrackingOnOff = (await ReadBody(request)).GetProperty("trackingOnOff").GetString();
                return Results.Ok();
            });
            m_app.MapPost("/rest/cameraControl", async (HttpRequest request) =>
            {
                JsonElement body = await ReadBody(request);
                LastAction = body.GetProperty("action").GetString();
                LastStatus = body.GetProperty("status").GetString();
                Console.WriteLine("cameraControl: action {0}, status {1}", LastAction, LastStatus);
                return Results.Ok();
            });
            m_app.StartAsync().GetAwaiter().GetResult();

            // Every interface is kept: the default filter leaves loopback out while any other is up.
            m_mdns = new MulticastService(nics => nics);
            m_discovery = new ServiceDiscovery(m_mdns);
            m_discovery.Advertise(new ServiceProfile(DeviceName, "_eedii._tcp", (ushort)Port));
            m_mdns.Start();
        }

        public void Stop()
        {
            m_discovery.Dispose();
            m_mdns.Stop();
            m_app.StopAsync().GetAwaiter().GetResult();
            m_app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        private static async Task<JsonElement> ReadBody(HttpRequest request)
        {
            using (StreamReader reader = new StreamReader(request.Body))
            {
                return JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement;
            }
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                CertificateRequest request = new CertificateRequest("CN=camera", key, HashAlgorithmName.SHA256);
                return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            }
        }
    }
}
