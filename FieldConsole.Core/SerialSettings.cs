/*
 * Opens a serial port from a settings record and exposes it as a console transport. The record
 * holds the port, baud, framing, flow control and text encoding name, defaulting to 9600 baud, 8N1
 * and UTF-8. The constructor opens the port at once, so every constructed transport starts
 * connected. Reads poll without blocking, and writes run on the thread pool.
 */
using System.IO.Ports;
using System.Text;

namespace FieldConsole.Core;

public sealed record SerialSettings(
    string Port,
    int Baud = 9600,
    int DataBits = 8,
    Parity Parity = Parity.None,
    StopBits StopBits = StopBits.One,
    Handshake Handshake = Handshake.None,
    string EncodingName = "utf-8");

public sealed class SerialTransport : IConsoleTransport, IDisposable
{
    private readonly SerialPort _port;

    public string Name => _port.PortName;
    public bool IsDemo => false;

    public SerialTransport(SerialSettings settings)
    {
        // Registers code-page encodings so EncodingName can name legacy code pages as well as the
        // built-in encodings.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _port = new SerialPort(settings.Port, settings.Baud, settings.Parity, settings.DataBits, settings.StopBits)
        {
            Handshake = settings.Handshake,
            DtrEnable = false,
            RtsEnable = false,
            ReadTimeout = 500,
            WriteTimeout = 3000,
            Encoding = Encoding.GetEncoding(settings.EncodingName)
        };
        try
        {
            _port.Open();
        }
        catch
        {
            _port.Dispose();
            throw;
        }
    }

    public async Task WriteAsync(string text, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Run(() => _port.Write(text), cancellationToken);
    }

    public async Task<string> ReadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_port.IsOpen)
            throw new IOException("串口已断开。");
        var text = _port.ReadExisting();
        // An empty poll still returns an empty string, but only after a 25 ms wait, so a caller
        // looping on ReadAsync does not spin.
        if (text.Length == 0)
            await Task.Delay(25, cancellationToken);
        return text;
    }

    public void Dispose() => _port.Dispose();
}
