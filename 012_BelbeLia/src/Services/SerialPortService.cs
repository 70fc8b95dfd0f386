/*
 * Holds at most one open serial port in _port: Send writes text to it, and Close or Dispose closes
 * and releases it and clears the field.
 */
using System.IO.Ports;

namespace BelbeLia.Services;

/// <summary>
/// One serial port at a time: Open closes the port opened before.
/// </summary>
public class SerialPortService : IDisposable
{
    private SerialPort? _port;

    public string[] GetPortNames() => SerialPort.GetPortNames();

    public void Open(string portName, int baudRate)
    {
        Close();
        var port = new SerialPort(portName, baudRate);
        port.Open();
        // The port is stored only after its Open succeeds, so a failed open leaves no port stored.
        _port = port;
    }

    public void Send(string data)
    {
        if (_port == null || !_port.IsOpen)
            throw new InvalidOperationException("Serial port is not open");
        _port.Write(data);
    }

    public void Close()
    {
        _port?.Close();
        _port?.Dispose();
        _port = null;
    }

    public void Dispose() => Close();
}
