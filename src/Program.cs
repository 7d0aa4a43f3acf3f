using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using System.IO;
using System.Text;

namespace ConsoleApplication1
{
    /// <summary>
    /// Connects to one BLE device picked by address, subscribes to its UART Rx notifications and
    /// writes the received values to a CDZ file on the desktop. The process ends from finaliseFile,
    /// not from Main.
    /// </summary>
    class Program
    {
        private const string CDZFILE_VERSION = "0.3";
        private BluetoothLEDevice device;
        private GattCharacteristic characteristic;
        private BluetoothLEAdvertisementWatcher watcher;
		private StreamWriter file;
		private StringBuilder sb;
		private int index;
		private int counter;

		static void Main(string[] args)
        {
            Program program = new Program();
            // Keeps the process alive while the watcher and GATT callbacks run. Environment.Exit
            // in finaliseFile ends the process even while this call is still waiting.
            // Enter ends the run early, finalising the file once it is open.
            Console.ReadLine();
            if (program.file != null) program.finaliseFile();
        }

        public Program() //Sets up a watcher to await our connection
        {
            //On start, set these default values
            device = null; 
            characteristic = null; 
            watcher = new BluetoothLEAdvertisementWatcher();
			file = null;
			sb = null;
			index = 0;
			counter = 0;

			//Create the watcher and responses to certain events occuring
			watcher.ScanningMode = BluetoothLEScanningMode.Active; //Request scan responses as well
            // The thresholds give a hysteresis band. A device counts as in range at -80 dBm or
            // stronger, and as out of range only after staying below -90 dBm for
            // OutOfRangeTimeout.
            watcher.SignalStrengthFilter.InRangeThresholdInDBm = -80; //Adjusting range threshold
            watcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = -90; //Adjusting tolerance for out of range
            watcher.Received += OnAdvertisementReceived; //When an event is received, the specified function will run
            watcher.SignalStrengthFilter.OutOfRangeTimeout = TimeSpan.FromMilliseconds(5000); //Timeout before receiver thinks device is out of range.
            watcher.SignalStrengthFilter.SamplingInterval = TimeSpan.FromMilliseconds(2000); //Specify the range in which our signal strength is sampled

            //Begin 'looking' for our device.
            watcher.Start();
        }

        /// <summary>
        /// Runs for every advertisement the watcher reports, so it can fire many times, possibly
        /// while an earlier call is still awaiting the connection.
        /// </summary>
        private async void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
			//Scanning the correct MAC address, assign our device the connected BTLE device
            if (eventArgs.BluetoothAddress == 221661906381440) //Update if needed: 221661906381440 = our HM-10
            {
				Console.WriteLine("Device found! (1/2)");
                // Stopping here keeps further advertisements from starting another connection and
                // another output file.
                watcher.Stop(); //Stop watcher from listening out for advertisements
				device = await BluetoothLEDevice.FromBluetoothAddressAsync(eventArgs.BluetoothAddress);

                //Runs after connecting to device
                if(device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    Console.WriteLine("Device connected! (2/2)");
                }

                Console.WriteLine("Device connected! (2/2)");
				initialiseFile(); //Initialise the output file
                read(); //Configure specific GATT service and characteristics
            }

            //Report any other device
            if (eventArgs.BluetoothAddress != 221661906381440) 
            {
                Console.WriteLine("Wrong device.");
            }

        }

        private async void read()
        {
            //128-bit UUIDs for the UART service and its Rx characteristic
			Guid targetSVC_Uart = new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
            Guid targetChar_UartRead = new Guid("6E400003-B5A3-F393-E0A9-E50E24DCCA9E"); //Read characteristic on the UART service
            IReadOnlyList<GattDeviceService> gattServices = device.GattServices; //Get the BTLE device GATT services
            GattDeviceService uartService = null;

            //Find our targetted Uart service
            for (int i = 0; i < gattServices.Count; i++) //Loop through all our GATT services to get a match
            {
                Console.WriteLine(gattServices[i].Uuid);
                if (gattServices[i].Uuid == targetSVC_Uart) //Loop through until we find one that matches
                {
                    uartService = gattServices[i];
                    break;
                }
            }
            //Up to this point, only one service should be specified with the target UUID.
            if (uartService == null)
            {
                Console.WriteLine("UART Service not found.");
                return;
            }
            Console.WriteLine("UART Service found.");

            //Get characteristics
			Console.WriteLine("Retrieving UART characteristics....");
            IReadOnlyList<GattCharacteristic> results = null;

            //Repeatedly attempt to get characteristic until success
            while(true)
            {
                try
                {
                    results = uartService.GetAllCharacteristics();
                    break; //If that worked, break the cycle.
                }
                catch (System.IO.IOException) {} //On timeout, retry
            }
            Console.WriteLine("UART Characteristics acquired.");

            //Check which characteristics are present, and if they have their 'read' flag set. If so, subscribe to them.
            Console.WriteLine("Checking for 'Read' characteristic....");
            bool loop = true;
            int index = 0;

            //Step through each characteristic. Find the one we want by comparing the keys. If discovered, assign it to the device characteristic.
            int j;
            for (j = 0; j < results.Count; j++)
                Console.WriteLine($"{j} : {results[j].CharacteristicProperties} : {results[j].Uuid}");

            //Find the character we actually want.
            while (loop == true && index < results.Count) //Leave loop when discovered or at the end of the list
            {
                // Stops at the first characteristic whose UUID matches, leaving it in the field
                // used by the subscription step.
                if (results[index].Uuid == targetChar_UartRead) //Compare keys
                {
                    characteristic = results[index];  //If we've found a match, assign it to the device characteristic
                    loop = false;
                }
                index++; //Move forward.
            }
            //Up to this point: The device characteristic has been set, if it was found
            if (characteristic == null)
            {
                Console.WriteLine("'Read' characteristic not found.");
                return;
            }
            Console.WriteLine($"'Read' characteristic found.");

            //Check the operations we can actually read from this characteristic
            Console.WriteLine($"{characteristic.UserDescription} : {characteristic.CharacteristicProperties}");

            //Check 'Read' flag
            Console.WriteLine($"Checking 'Read' flag....");
			if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read)) //If this characteristic has the "Read" flag set, then...  
            {
                //On to the listening bit!
                Console.WriteLine("'Read' flag set.");

                //Tell the targetted device that we want to be notified when a change is detected in this characteristic's value.
                Console.WriteLine("Subscribing....(1/2)");

                // Repeats the descriptor write until the device reports Success. The handler is
                // attached only on success and the loop breaks right after, so it is attached
                // once.
                while (true)
                {
                    try
                    {
                        //Request notifications
                        GattCommunicationStatus result = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

                        //Subscribe
                        if (result == GattCommunicationStatus.Success) //If succeeded with writing our sub request, then
                        {
                            Console.WriteLine("Subscribed");
                            // Notifications arrive on a background thread and feed append and the
                            // file from there.
                            characteristic.ValueChanged += characteristicValueChanged; //New values are pushed to the value changed event.
                            break;
                        }
                        else
                        {
                            //Report failure and retry
                            Console.WriteLine($"{device.ConnectionStatus} : {result}");
                        }
                    }
                    catch (Exception ex)
                    {
                        //Catch any exceptions
                        Console.WriteLine(ex);
                    }
                }
				Console.WriteLine("Reading data....(2/2)");
            }
        }

        //Event: Characteristic pushed a new value; store and display it
        private void characteristicValueChanged(
            GattCharacteristic sender,
            GattValueChangedEventArgs args)
        {
            DataReader read = DataReader.FromBuffer(args.CharacteristicValue); //Get potential string of received bytes.
			// Reads every byte of this notification as one string, so one notification becomes one
			// value in the output line.
			string value = read.ReadString(read.UnconsumedBufferLength);
			append(value);
			Console.WriteLine(value);
        }

		private void initialiseFile()
		{
			//Create file and assign to relevant variable.
			Console.WriteLine("Initialising file....(1/3)");
			// Creates or overwrites data.cdz on the desktop. The writer stays open until
			// finaliseFile closes it.
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "data.cdz");
			file = new StreamWriter(path);
			Console.WriteLine("Initialising file....(2/3) PATH: " + path);

			//Create the header that specifies we've used the CDZ file format. The extra tags are for metadata about sensors and data.
			file.WriteLine("<CDZ_header>");
			file.WriteLine(CDZFILE_VERSION);
			file.WriteLine("XXXX");
			file.WriteLine("Stirling?");
			file.WriteLine("00/00/0000");
			file.WriteLine("None");
			// Everything after this marker is comma-separated data lines until <CDZ_end>.
			file.WriteLine("<CDZ_data>"); //Everything written above this point is metadata

			Console.WriteLine("File initialised....(3/3)");
		}

		private void append(string value)
		{
			// counter cycles 0 to 9. Values at counts 0 to 8 get a trailing comma and the value
			// at 9 gets none, so one line holds ten values, e.g. "a,b,c,d,e,f,g,h,i,j". At 9 the
			// line is written and counter resets, so the next value starts a new line.
			if (counter == 0) //If this is the first loop iteration or we reset the counter to zero, then...
			{
				sb = new StringBuilder(); //Create a new line buffer
				sb.Append(value + ",");
				counter++;
			}
			//After collecting ten values, write the line into the file and reset the counter
			else if (counter == 9) { sb.Append(value); writeLine(sb); counter = 0; } //The last value of a line gets no trailing comma.
			else { sb.Append(value + ","); counter++; }
		}

		private void writeLine(StringBuilder sb)
		{
			// When index reaches 10, this line is written, the file is closed and the process
			// exits inside finaliseFile, so the write below never runs for it. Lines 0 to 9 are
			// written below and the eleventh here, giving eleven data lines.
			if (index == 10) //If we've written enough lines
			{
				file.WriteLine(sb.ToString());
				index++;
				Console.WriteLine("Reading/Writing completed. Finalising file....(1/2)");
				finaliseFile();
			}
			else if (index > 10)
			{
				Console.WriteLine("Nothing to write. End program.");
			}
			file.WriteLine(sb.ToString());
			index++;
		}

		private void finaliseFile()
		{
			// End marker written before Close so it is flushed to disk along with the buffered
			// data.
			file.WriteLine("<CDZ_end>"); //End output with the END mark.
			Console.WriteLine("File finalised....(2/2)");
			file.Close(); //Close this instance and free it from its read/write lock

			device.Dispose(); //Terminate connection to our HM-10
			// Exits immediately. Anything queued after this call, including the WriteLine in
			// writeLine, never runs.
			Environment.Exit(0); //Terminate process
		}
	}
}
