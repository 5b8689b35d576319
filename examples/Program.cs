/*
 * Stores a sample product in two new databases, reads it back, and runs one encoder session
 * through InterfaceBoard. The session checks the firmware and booster, reads the encoder status,
 * prepares the configuration, starts RAM with three single measurements, stops, and reads the OTP
 * serial number. The board is an AssistBoard object passed to HIDCommunication as its stream.
 * Every command is therefore answered from the chip memory and identity codes taken from the
 * stored product.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Assist;
using Quanorix.API.Communication;
using Quanorix.API.Database;
using Quanorix.API.Hardware;
using Quanorix.API.Results;

namespace Quanorix.API.Example
{
    /// <summary>Run from the build output: opens the databases, adds the sample product and runs it on the Assist board stand-in.</summary>
    internal static class Program
    {
        private static async Task Main()
        {
            // A new directory named by a GUID under the temp path gives each run its own empty
            // database files.
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Quanorix.API.Example", Guid.NewGuid().ToString())).FullName;
            ProductDatabase.Instance.Connect(Path.Combine(directory, "Products.db"));
            ProductDatabase.Instance.Attach(DatabaseConnector.CheckOrCreateDatabase(Path.Combine(directory, "PicProducts.db")), "PICPROD");
            var product = new Product.Product { Name = "PO_0001-000000", ProductFile = File.ReadAllText("Data/SampleProduct.prod") };
            // Insert returns the new row's ID, which is stored on the object so the Update below,
            // adding the limit and memory texts, refers to the same row.
            product.ID = ProductDatabase.Instance.Insert(product);
            product.LimitFile = File.ReadAllText("Data/SampleProduct.lim");
            product.MemoryFile = File.ReadAllText("Data/SampleProduct.mem");
            ProductDatabase.Instance.Update(product);
            // Reading back by ID means the printed text, Code and Chips all come from the product
            // as the database returns it.
            product = ProductDatabase.Instance.GetProduct(product.ID);
            Console.WriteLine($"Stored product {product}, code P=0x{product.Code.Package:X4} T=0x{product.Code.Chip1:X2}");

            // The board carries a chip of the sample product: its OTP as a memory dump, its identity registers.
            var board = new AssistBoard("Encoder 1\n" + product.Chips[0].MemoryMap.CreateDumpString(), product.Code.ChipVersionCode, product.Code.Package, product.Code.Chip1);
            InterfaceBoard assist = InterfaceBoard.Instance;
            // Given a stream, HIDCommunication uses it instead of searching for the USB device,
            // and its Disconnect leaves that stream undisposed.
            assist.EncoderCommunicator = new HIDCommunication(board);
            await assist.OpenUSB();
            Console.WriteLine($"OpenUSB: IsConnected={assist.IsConnected}");

            FirmwareResult firmware = assist.ReadFirmware();
            Console.WriteLine($"ReadFirmware: {firmware.Firmware}, booster {firmware.VoltageString}");
            Console.WriteLine($"CheckFirmware: {assist.CheckFirmware(firmware).Status}, FwOk={assist.FwOk}");
            Console.WriteLine($"CheckBoosterVoltage: {assist.CheckBoosterVoltage(firmware).Status}, HwOk={assist.HwOk}");

            // With AssistBoard's defaults the encoder is supplied at 5 V and draws 12 mA: 5 /
            // 0.009748 rounds to 513 counts, about 5.00 V when read back, and 12 mA becomes 123
            // counts, about 12.01 mA.
            EncoderStatusResult status = assist.EncoderStatus();
            Console.WriteLine($"EncoderStatus: {status.Status}, {status.EncoderType}, {status.SupplyVoltage:0.00} V, {status.SupplyCurrent:0.00} mA, mode {assist.Mode}");

            assist.PrepareConfig();
            var memory = EncoderManager.Instance.DefaultActiveChip.MemoryMap;
            Console.WriteLine($"PrepareConfig: first choice {memory.ConfigurationFirstChoice}, OTP writable {memory.ConfigurationOTP.CanWrite}");
            // The caller picks the RAM configuration: the chip's first choice at the supply voltage.
            memory.ConfigurationRAM.Core.CopyFromWOTarget(memory.ConfigurationFirstChoice.Core);
            memory.ConfigurationRAM.Core.Voltage = EncoderManager.Instance.GetVoltageOption(assist.VDD, 0);

            assist.StartRAM();
            Console.WriteLine($"StartRAM: RAM configuration {assist.ActiveConfiguration}, mode {assist.Mode}");
            for (int i = 0; i < 3; i++)
            {
                // The cast expects the single measurement in RAM mode to be a CounterResult; any
                // other result type throws InvalidCastException.
                var counter = (CounterResult)assist.ReadSingleMeasurement();
                Console.WriteLine($"ReadSingleMeasurement: {counter.Status}, AB counter {counter.ABCounter}, index counter {counter.IndexCounter}");
            }
            assist.StopEncoder();
            Console.WriteLine($"StopEncoder: mode {assist.Mode}");

            var serial = assist.ReadOTPSerialNumber();
            Console.WriteLine($"ReadOTPSerialNumber: SN1=0x{serial.SN1:X4} SN2=0x{serial.SN2:X4} SN3=0x{serial.SN3:X4}");
            assist.CloseUSB();
        }
    }
}
