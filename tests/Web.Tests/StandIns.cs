using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Web.Tests;

// The outside services' stand-ins on free loopback ports: s3rver (stubs/s3), redis-server and stubs/PartnerServer.
public sealed class StandIn : IDisposable
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private readonly Process _process;
    public readonly int Port;
    public string Url => (_https ? "https" : "http") + "://127.0.0.1:" + Port;
    private readonly bool _https;

    private StandIn(bool https, Func<int, string[]> command)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _https = https;
        string[] arguments = command(Port);
        var start = new ProcessStartInfo(arguments[0]) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments.Skip(1)) start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (int i = 0; i < 120; i++, Thread.Sleep(250))
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) { }
        }
        throw new TimeoutException(arguments[0] + " did not start.");
    }

    public static StandIn S3(TestCertificate certificate, string directory) => new(true, port => ["node",
        Path.Combine(Root, "stubs/s3/node_modules/s3rver/bin/s3rver.js"), "-s", "-d", directory, "-a", "127.0.0.1", "-p", port.ToString(),
        "--no-vhost-buckets", "--cert", certificate.CertFile, "--key", certificate.KeyFile, "--configure-bucket", "galnezo"]);

    public static StandIn Redis() => new(false, port => ["redis-server", "--port", port.ToString(), "--bind", "127.0.0.1", "--save", "", "--appendonly", "no"]);

    public static StandIn Partner(TestCertificate certificate = null)
    {
        string dll = Path.Combine(Root, "stubs/PartnerServer/bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))), "net10.0/PartnerServer.dll");
        return new(certificate != null, port => certificate == null ? ["dotnet", dll, port.ToString()] : ["dotnet", dll, port.ToString(), certificate.CertFile, certificate.KeyFile]);
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}

// A self-signed certificate for 127.0.0.1 made by openssl, trusted only by the web server process it is handed to and by NewClient.
public sealed class TestCertificate : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("galnezo-tls-").FullName;
    public string CertFile => Path.Combine(_directory, "cert.pem");
    public string KeyFile => Path.Combine(_directory, "key.pem");

    public TestCertificate()
    {
        Process.Start("openssl", ["req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=127.0.0.1",
            "-addext", "subjectAltName=IP:127.0.0.1", "-keyout", KeyFile, "-out", CertFile]).WaitForExit();
    }

    // The OpenSSL store of .NET reads SSL_CERT_FILE; the AWS SDK reads its own AWS_CA_BUNDLE.
    public Dictionary<string, string> Trust => new() { ["SSL_CERT_FILE"] = CertFile, ["AWS_CA_BUNDLE"] = CertFile };

    public HttpClient NewClient()
    {
        string thumbprint = X509CertificateLoader.LoadCertificateFromFile(CertFile).Thumbprint;
        return new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == thumbprint });
    }

    public void Dispose() => Directory.Delete(_directory, true);
}

public class HostServer(string authorizeMode, IDictionary<string, string> environment, params string[] settings)
    : WebServer(authorizeMode, environment, settings);
