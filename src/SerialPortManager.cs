using System;
using System.IO.Ports;
using UnityEngine;

public class SerialPortManager : MonoBehaviour
{
    public static SerialPortManager I { get; private set; }

    public int baudRate = 115200;

    private SerialPort _serial;
    private string _connectedPort;

    public SerialPort Serial => _serial;
    public bool IsConnected => _serial != null && _serial.IsOpen;
    public string ConnectedPort => _connectedPort;

    void Awake()
    {
        if (I != null && I != this)
        {
            Destroy(gameObject);
            return;
        }

        I = this;
        DontDestroyOnLoad(gameObject);
    }

    public bool EnsureConnected(string port)
    {
        if (string.IsNullOrEmpty(port))
            return false;

        // Already connected to the same port
        if (IsConnected && string.Equals(_connectedPort, port, StringComparison.OrdinalIgnoreCase))
            return true;

        // Any other open port is closed first, so at most one port is held.
        Disconnect();

        try
        {
            _serial = new SerialPort(port, baudRate);
            // Reads and writes block up to 8000 ms before throwing a timeout.
            _serial.ReadTimeout = 8000;
            _serial.WriteTimeout = 8000;

            // Set these explicitly.
            _serial.DtrEnable = true;
            _serial.RtsEnable = true;

            _serial.Open();
            _connectedPort = port;

            Debug.Log($"[SerialPortManager] Connected to {port}");
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[SerialPortManager] Connect failed: {ex.Message}");
            // A port that was built but failed to open is disposed here and the fields are
            // cleared, so IsConnected is false.
            Disconnect();
            return false;
        }
    }

    public bool WriteBytes(byte[] buf, int len)
    {
        if (buf == null || len <= 0)
            return false;

        if (_serial == null || !_serial.IsOpen)
            return false;

        // Write errors such as timeouts aren't caught here and reach the caller.
        _serial.Write(buf, 0, len);
        return true;
    }

    public void Disconnect()
    {
        try
        {
            if (_serial != null)
            {
                if (_serial.IsOpen)
                    _serial.Close();

                _serial.Dispose();
            }
        }
        catch
        {
            // swallow
        }
        finally
        {
            // Runs even if Close or Dispose throws, so the manager always ends up disconnected.
            _serial = null;
            _connectedPort = null;
        }
    }

    void OnApplicationQuit()
    {
        Disconnect();
    }
}
