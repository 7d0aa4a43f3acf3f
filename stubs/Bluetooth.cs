// Stand-in for the Windows Bluetooth LE stack and for the HM-10 module that Program.cs talks to.
// It holds only the types and members that Program.cs uses, in the namespaces it names, and
// plays what the radio hears from the text file that the environment variable BLE_SCENARIO
// names, one item a line:
//   advert <address> <dBm>              an advertisement, heard in file order; one weaker than
//                                       SignalStrengthFilter.InRangeThresholdInDBm is skipped
//   service <uuid>                      a service of the device's GATT table, in file order,
//   characteristic <uuid> <properties>  and under it its characteristics (GattCharacteristicProperties
//                                       names, e.g. Read,Notify)
//   notify <text>                       a reading (the rest of the line), sent as UTF-8 bytes
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace System.Runtime.InteropServices.WindowsRuntime { }

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public class BluetoothLEDevice : IDisposable
    {
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public IReadOnlyList<GattDeviceService> GattServices { get; }

        private BluetoothLEDevice()
        {
            List<GattDeviceService> services = new List<GattDeviceService>();
            foreach ((string keyword, string text) in Scenario.Items)
            {
                string[] words = text.Split(' ');
                if (keyword == "service")
                    services.Add(new GattDeviceService(new Guid(words[0])));
                else if (keyword == "characteristic")
                    services[^1].Characteristics.Add(new GattCharacteristic(this, new Guid(words[0]), Enum.Parse<GattCharacteristicProperties>(words[1])));
            }
            GattServices = services;
            ConnectionStatus = BluetoothConnectionStatus.Connected;
        }

        // A connection takes time: the task completes later, on a background thread.
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return Task.Run(() => { Thread.Sleep(100); return new BluetoothLEDevice(); });
        }

        public void Dispose()
        {
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        }
    }

    // The scenario file's lines, each split into its first word and the rest.
    internal static class Scenario
    {
        private static List<(string Keyword, string Text)> items;

        internal static List<(string Keyword, string Text)> Items => items ??= File.ReadAllLines(
                Environment.GetEnvironmentVariable("BLE_SCENARIO") ?? throw new InvalidOperationException("Set BLE_SCENARIO to a scenario file, e.g. stubs/hm10.txt."))
            .Where(line => line.Trim() != "")
            .Select(line => line.Trim().Split(' ', 2))
            .Select(parts => (parts[0], parts.Length > 1 ? parts[1] : ""))
            .ToList();
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public class BluetoothSignalStrengthFilter
    {
        public int? InRangeThresholdInDBm { get; set; }
        public int? OutOfRangeThresholdInDBm { get; set; }
        public TimeSpan? OutOfRangeTimeout { get; set; }
        public TimeSpan? SamplingInterval { get; set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; }

        public BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress)
        {
            BluetoothAddress = bluetoothAddress;
        }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        private volatile bool stopped;

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; } = new BluetoothSignalStrengthFilter();
        public event Action<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        // Raises Received for each advertisement in range, one after another, until Stop.
        public void Start()
        {
            List<string[]> adverts = Scenario.Items.Where(item => item.Keyword == "advert").Select(item => item.Text.Split(' ')).ToList();
            stopped = false;
            Task.Run(() =>
            {
                foreach (string[] advert in adverts)
                {
                    if (stopped)
                        return;
                    if (int.Parse(advert[1]) >= (SignalStrengthFilter.InRangeThresholdInDBm ?? int.MinValue))
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(ulong.Parse(advert[0])));
                }
            });
        }

        public void Stop()
        {
            stopped = true;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    [Flags]
    public enum GattCharacteristicProperties { None = 0, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16 }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

    public enum GattCommunicationStatus { Success, ProtocolError }

    public class GattDeviceService
    {
        internal readonly List<GattCharacteristic> Characteristics = new List<GattCharacteristic>();

        public Guid Uuid { get; }

        internal GattDeviceService(Guid uuid)
        {
            Uuid = uuid;
        }

        public IReadOnlyList<GattCharacteristic> GetAllCharacteristics()
        {
            return Characteristics;
        }
    }

    public class GattValueChangedEventArgs
    {
        public byte[] CharacteristicValue { get; }

        internal GattValueChangedEventArgs(byte[] characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }
    }

    public class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;
        private Action<GattCharacteristic, GattValueChangedEventArgs> valueChanged;
        private bool notifying;
        private bool sending;

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public string UserDescription => "";

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid, GattCharacteristicProperties properties)
        {
            this.device = device;
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public event Action<GattCharacteristic, GattValueChangedEventArgs> ValueChanged
        {
            add { valueChanged += value; sendReadings(); }
            remove { valueChanged -= value; }
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            if (!CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                return Task.FromResult(GattCommunicationStatus.ProtocolError);
            notifying = value == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            sendReadings();
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        // Once notifications are on and a handler listens, the device sends the readings in file
        // order, one at a time, while it stays connected.
        private void sendReadings()
        {
            if (!notifying || valueChanged == null || sending)
                return;
            sending = true;
            List<string> readings = Scenario.Items.Where(item => item.Keyword == "notify").Select(item => item.Text).ToList();
            Task.Run(() =>
            {
                foreach (string reading in readings)
                {
                    if (device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                        return;
                    valueChanged?.Invoke(this, new GattValueChangedEventArgs(Encoding.UTF8.GetBytes(reading)));
                }
            });
        }
    }
}

namespace Windows.Storage.Streams
{
    public class DataReader
    {
        private readonly byte[] buffer;
        private int position;

        private DataReader(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public uint UnconsumedBufferLength => (uint)(buffer.Length - position);

        public static DataReader FromBuffer(byte[] buffer)
        {
            return new DataReader(buffer);
        }

        // Reads the next codeUnitCount bytes as UTF-8.
        public string ReadString(uint codeUnitCount)
        {
            string text = Encoding.UTF8.GetString(buffer, position, (int)codeUnitCount);
            position += (int)codeUnitCount;
            return text;
        }
    }
}
