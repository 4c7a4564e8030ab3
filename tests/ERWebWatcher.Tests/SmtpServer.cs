/*
 * Runs a throwaway SMTP server process for the email tests. The constructor picks a port, Settings
 * points AppSettings at it, and Start launches the server and waits for it. Messages reads
 * delivered mail, and Dispose stops the process and deletes its mail folder. Settings also works
 * without Start, giving a port nothing listens on.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ERWebWatcher.Tests;

/// <summary>
/// Debian's aiosmtpd on a free loopback port, writing what it receives to a Maildir.
/// </summary>
public sealed class SmtpServer : IDisposable
{
    private readonly string _mailDir = Path.Combine(Path.GetTempPath(), "smtp-" + Guid.NewGuid().ToString("N"));
    private Process? _process;

    public int Port { get; }

    public SmtpServer()
    {
        // Binding to port 0 lets the operating system choose a free port. The listener is stopped
        // at once so the server process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
    }

    public AppSettings Settings() => new()
    {
        SmtpHost = "127.0.0.1",
        SmtpPort = Port,
        SmtpUser = "watcher@example.test",
        SmtpEnableSsl = false,
        AlertEmails = new() { "a@example.test", "b@example.test" }
    };

    public SmtpServer Start()
    {
        _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {_mailDir}") { UseShellExecute = false });
        // Polls every 100 ms. The exception filter lets SocketException escape once 15 seconds
        // pass, so a server that never comes up fails the test.
        for (var end = DateTime.UtcNow.AddSeconds(15); ; Thread.Sleep(100))
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return this; }
            catch (SocketException) when (DateTime.UtcNow < end) { }
        }
    }

    public string[] Messages()
    {
        var inbox = Path.Combine(_mailDir, "new");
        // Before the first delivery the Maildir may not exist yet, which gives an empty array.
        return Directory.Exists(inbox) ? Directory.GetFiles(inbox).Select(File.ReadAllText).ToArray() : new string[0];
    }

    public void Dispose()
    {
        // InvalidOperationException is swallowed so cleanup still reaches the directory delete.
        try { _process?.Kill(); _process?.WaitForExit(); } catch (InvalidOperationException) { }
        if (Directory.Exists(_mailDir)) Directory.Delete(_mailDir, true);
    }
}
