using Quanorix.API.PicProduct;
using Quanorix.API.Results;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Quanorix.API.Communication
{
    /// <summary>
    /// Carries no data. Any field a triggered reading needs has to be added here before listeners
    /// can get it.
    /// </summary>
    public class TriggeredMeasurementPoint
    {
    }
    /// <summary>
    /// Communication with encoder device
    /// </summary>
    public interface IEncoderCommmunication
    {
        /// <summary>
        /// Uses the PropertyChanged handler shape, so subscribers get a PropertyChangedEventArgs
        /// rather than a plain EventArgs.
        /// </summary>
        event PropertyChangedEventHandler ConnectionChanged;



        /// <summary>
        /// Raised with plain EventHandler arguments, so the points themselves do not travel with
        /// the event.
        /// </summary>
        event EventHandler TriggeredMeasurementPointsReceived;


        /// <summary>
        /// The only awaitable setup call. Await it before issuing the synchronous commands below.
        /// </summary>
        Task Connect();

        /// <summary>
        /// Close connection with device
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Check communication state between device and firmware.
        /// </summary>
        bool IsConnected();

        /// <summary>
        /// Start reading firmware
        /// </summary>
        FirmwareResult ReadFirmware();

        /// <summary>
        /// Change to CTmode
        /// </summary>
        CommandResult SetCTMode();

        /// <summary>
        /// Change to P6mode
        /// </summary>
        CommandResult SetP6Mode();

        /// <summary>
        /// Set VddValue
        /// </summary>
        SupplyResult SetVDDValue(double vdd);

        /// <summary>
        /// Measure the power consumption of encoder
        /// </summary>
        /// <returns>Power consumption</returns>
        SupplyResult ReadPower();

        /// <summary>
        /// Start Init Mode
        /// </summary>
        InitModeResult InitMode();


        /// <summary>
        /// ScaleMultiplicationMode
        /// </summary>
        /// <returns>current</returns>
        SupplyResult Calibrate(bool isPicModule = false);

        /// <summary>
        /// Start normal measurement at Interface board
        /// </summary>
        CommandResult DAQ();

        /// <summary>
        /// Read ADC values 
        /// </summary>
        /// <returns>ADC values</returns>
        EncoderPositionResult ReadADC();

        /// <summary>
        /// Reads normal adc measurement from encoders.
        /// </summary>
        /// <param name="nbrOfChips">number of encoders that are read</param>
        /// <param name="isPicProduct">indicating if product contains new pic mcus.</param>
        /// <param name="referenceAvailable">reading c2 and c4 values (second reading is for reference c0 counter)</param>
        /// <returns>Multi encoder ressults in array.</returns>
        MultiEncoderPositionRefResult MultiReadADC(int nbrOfChips, bool isPicProduct, bool referenceAvailable);

        /// <summary>
        /// Writes parameters to RAM of device
        /// </summary>
        /// <param name="address">Address of selected location</param>
        /// <param name="value">Value to be stored</param>
        /// <returns>
        /// Returns written value
        /// </returns>
        CommandResult WriteParam(UInt16 address, Byte value);

        /// <summary>
        /// Read from RAM of device
        /// </summary>
        /// <param name="address">Address of selected location</param>
        /// <returns>Returns read value from </returns>
        ReadParameterResult ReadParam(UInt16 address);

        /// <summary>
        /// Writes to RAM of device
        /// </summary>
        /// <param name="address">Address of selected location</param>
        /// <param name="value">Value to be stored</param>
        CommandResult WriteLUT(UInt16 address, UInt16 value);

        /// <summary>
        /// Reads from RAM of device
        /// </summary>
        /// <param name="address">Address of selected location</param>
        /// <returns>Converted signed value</returns>
        ReadParameterResult ReadLUT(UInt16 address);

        /// <summary>
        /// Write parameters to OTP
        /// </summary>
        CommandResult WriteOTP(UInt16 address, Byte value);

        /// <summary>
        /// Read locations from OTP
        /// </summary>
        ReadParameterResult Read(UInt16 address);


        /// <summary>
        /// Write locations to OTP
        /// </summary>
        CommandResult Write(UInt16 address, Byte value);


        /// <summary>
        /// Read version of device
        /// </summary>
        ReadParameterResult Version();

        /// <summary>
        /// Start application mode
        /// </summary>
        SupplyResult ApplicationMode();

        /// <summary>
        /// Check 2V test
        /// </summary>
        SupplyResult Check2V();

        /// <summary>
        /// Check 3V test
        /// </summary>
        SupplyResult Check3V();

        /// <summary>
        /// Write maximum and minimum sin&cos value to Interface board
        /// </summary>
        SupplyResult ElectricTest();

        /// <summary>
        /// Measured maximum and minimum sin&cos value by Electric test/
        /// </summary>
        ElectricalTestResult MeasureElectricTest();

        /// <summary>
        /// Start the reset sensor service
        /// </summary>
        CommandResult ResetSensor();

        /// <summary>
        /// Read state of sensor
        /// </summary>
        ReadParameterResult ChangeSensor();

        /// <summary>
        /// Start reading counter 1 (up count)
        /// </summary>
        CommandResult StartCounter1();

        /// <summary>
        /// Start  reading counter 2 (down count)
        /// </summary>
        CommandResult StartCounter2();

        /// <summary>
        /// Start reading up counter with c0 pulse.
        /// </summary>
        CommandResult StartCounter1Ref();

        /// <summary>
        /// Start reading down counter with c0 pulses.
        /// </summary>
        CommandResult Startcounter2Ref();

        /// <summary>
        /// Reading Counter 1 when ABI
        /// </summary>
        CommandResult StartABI1();

        /// <summary>
        /// Reading Counter 2 when ABI
        /// </summary>
        CommandResult StartABI2();

        /// <summary>
        /// Read Counter when ABI
        /// </summary>
        Task<CommandResult> ReadABI(ushort count);

        /// <summary>
        /// Stop counter that counts c0
        /// </summary>
        CommandResult StopCounterRef();

        /// <summary>
        /// Stop counter counting c2 and c4
        /// </summary>
        CommandResult StopCounter();

        /// <summary>
        /// Read counter between ushort ranges
        /// </summary>
        CounterResult ReadCounter32();

        /// <summary>
        /// Read counter that are counting c0
        /// </summary>
        CounterRefResult ReadCounter32Ref();

        /// <summary>
        /// Read counter that are counting c2 and c4
        /// </summary>
        CounterResult ReadCounter();

        /// <summary>
        /// Change c0 counting setting to enabled or disabled
        /// </summary>
        CommandResult ChangeZ0Count(out Boolean enabled);

        /// <summary>
        /// Change measurement rate to faster
        /// </summary>
        CommandResult TurboMode();

        /// <summary>
        /// Start reading all mcus.
        /// </summary>
        /// <param name="length">amount that mcus is reading counters</param>
        /// <param name="refEnable">reading up and down counter or ref counter</param>
        CommandResult StartSSIAll(int length, Boolean refEnable, bool highSpeed);

        /// <summary>
        /// Start reading first mcu.
        /// </summary>
        /// <param name="refEnable">reading up and down counter or ref counter</param>
        CommandResult StartSSI1(int length, Boolean refEnable, bool highSpeed);

        /// <summary>
        /// Start reading second mcu.
        /// </summary>
        /// <param name="length">amount that mcu is reading counters.</param>
        /// <param name="refEnable">reading up and down counter or ref counter</param>
        CommandResult StartSSI2(int length, Boolean refEnable, bool highSpeed);

        /// <summary>
        /// Reading the first mcu.
        /// </summary>
        /// <param name="refEnabled">Enable c0 counter readings</param>
        MultiEncoderPositionRefResult ReadSSI1(Boolean refEnabled);

        /// <summary>
        /// Reading the second mcu.
        /// </summary>
        MultiEncoderPositionRefResult ReadSSI2(Boolean refenabled);

        /// <summary>
        /// Reading both mcus in same msg.
        /// </summary>
        /// <param name="refEnabled">Enable c0 counter readings</param>
        MultiEncoderPositionRefResult ReadSSIAll(Boolean refEnabled);

        /// <summary>
        /// Read connected pic module. a.k.a new firmware in product
        /// </summary>
        PicProductFWResult GetPicProductFWVersion();

        /// <summary>
        /// Reset connected pic module.
        /// </summary>
        CommandResult ResetPicProduct();

        /// <summary>
        /// Read parameter from connected pic product (new firmware).
        /// </summary>
        ReadParameterResult ReadPicProductParam(ushort address);

        /// <summary>
        /// Write parameter to connected pic product (new firmware).
        /// </summary>
        CommandResult WritePicProductParam(ushort address, ushort value);

        /// <summary>
        /// Write draft in product to current. Max amount off changes in product will be reached after this.
        /// </summary>
        CommandResult WritePicProductFlash();

        /// <summary>
        /// Go from flash to new firmware.
        /// </summary>
        SupplyResult PicProductToAppMode();

        /// <summary>
        /// Reading all counters in all encoders connected to the pic product.
        /// </summary>
        CommandResult StartPicProductSSI(int length, Boolean refEnable, bool highSpeed);

        /// <summary>
        /// Get values from the pic product(new fw)
        /// </summary>
        ReadPicProductResult ReadPicProductSSI(Boolean referenceEnabled);

        /// <summary>
        /// Start reading ref counter.
        /// </summary>
        CommandResult StartRefCounter();
    }
}
