/*
 * Exposes a serial port through ISerial using System.IO.Ports. Ports are listed through HidSharp
 * as DeviceRecords that carry name, description, baud rate and DTR/RTS settings. Open opens the
 * port on a worker task, applies those line settings, and hands its BaseStream to the base class
 * for reading.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;

namespace ISerialNet;
public class SerialPort : ISerial
{
    public static bool IncludeBluetoothPorts { get; set; } = false;
    /// <summary>
    /// Each call enumerates devices again. The friendly name is cut at the first '(', so "USB
    /// Serial Device (COM3)" becomes "USB Serial Device".
    /// </summary>
    public static List<DeviceRecord> GetPortNames
    {
        get
        {
            List<DeviceRecord> fileList = new List<DeviceRecord>(0);
            var devicesList = DeviceList.Local.GetSerialDevices();
            foreach (SerialDevice serialDevice in devicesList)
            {
                var tokens = serialDevice.GetFriendlyName().Split('(');
                string friendlyName = tokens[0].Trim();

                DeviceRecord record = new(serialDevice.GetFileSystemName(), friendlyName);
                // Ports whose description contains "Bluetooth" (case-sensitive) are skipped unless
                // IncludeBluetoothPorts is set.
                if (!record.Description.Contains("Bluetooth") || IncludeBluetoothPorts)
                {
                    fileList.Add(record);
                }
            }
            return fileList;
        }
    }  // End GetPortNames


    public string Name { get => DevInfo.Name; }

    public string Description { get => DevInfo.Description; }
    public int BaudRate { get => DevInfo.BaudRate; }
    public DeviceRecord DevInfo { get; protected set; }

    public override IType Type { get; protected set; } = IType.UART;

    /// <summary>
    /// Builds a record with the default manual description, then overrides its 9600 default baud
    /// rate.
    /// </summary>
    public SerialPort(string name, int baudRate)
    {
        DevInfo = new(name);
        DevInfo.BaudRate = baudRate;
    }
    public SerialPort(DeviceRecord devInfo)
    {
        DevInfo = devInfo;
    }

    public class DeviceRecord : GenericDeviceRecord
    {
        public string Name { get; protected set; }
        public string Description { get; protected set; }
        public int BaudRate { get; set; } = 9600;
        public bool DTREn { get; set; } = true;
        public bool RTSEn { get; set; } = true;

        public DeviceRecord(string name, string description) : base(IType.UART)
        {
            Name = name;
            Description = description;
        }
        public DeviceRecord(string name) : base(IType.UART)
        {
            Name = name;
            Description = "Maually selected UART";
        }
        public override string ToString()
        {
            return "[" + Name + "] " + Description;
        }
        /// <summary>
        /// Caches the port on the record, so repeated calls reuse one instance with Timeout 250.
        /// </summary>
        public override ISerial? MakePort()
        {
            if (Port == null)
            {
                Port = new SerialPort(this)
                {
                    Timeout = 250
                };
            }
            return Port;
        }
    }

    /// <summary>
    /// Exceptions from opening the port or setting its lines are caught inside the worker and
    /// stored in exMessage. Success is then judged by p.IsOpen, not by whether an exception
    /// occurred.
    /// </summary>
    public override async Task<ConnectionResponse> Open()
    {
        try
        {
            string exMessage = "Generic Error";
            var p = new System.IO.Ports.SerialPort(Name, BaudRate);
            await Task.Run(() =>
            {
                try
                {
                    p.Open();
                    // DTR and RTS are applied after the port opens, using the record's settings,
                    // which both default to true.
                    p.DtrEnable = DevInfo.DTREn;
                    p.RtsEnable = DevInfo.RTSEn;
                }
                catch (Exception ex)
                {
                    exMessage = ex.Message;
                }
            });
            if (p.IsOpen)
            {
                this.stream = p.BaseStream;
                OnConnectionChanged(new ConnectionResponse(true, "UART Open"));
                readStream();
                return new ConnectionResponse(true, "UART Open");
            }
            else { return new ConnectionResponse(false, exMessage); }
        }
        catch (UnauthorizedAccessException auEx)
        {
            return new ConnectionResponse(false, auEx.Message);
        }
        catch (Exception ex)
        {
            return new ConnectionResponse(false, ex.Message);
        }
    }
}
