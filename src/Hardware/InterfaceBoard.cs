/*
 * Drives an interface board that powers and talks to one or more attached encoder chips, with an
 * optional module that has its own controller and flash, through a single communicator object. It
 * connects over USB, moves the encoder between power, CT_MODE, DAQ_ON, AP_MODE, P6_MODE and
 * QT_MODE, reads and writes chip registers, LUT and OTP, and reads and writes the module's flash
 * parameters. Every mode change goes through the Mode setter. That setter is a state machine that
 * sends board commands, records the new mode and is often re-entered. The _requestedMode marker
 * stops a re-entered call from sending a command twice. Configuration comes from EncoderManager's
 * active product: PrepareConfig reads the hardware into each chip's memory map, while StartRAM,
 * WriteOTPConfig and WritePicProductFlash write scripts built from that map, switching to CT_MODE
 * first. Most public methods forward one call to the communicator and throw when none is set.
 */
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.PicProduct;
using Quanorix.API.Product;
using static Quanorix.API.Product.MemoryMapping;
using Quanorix.API.Results;
using Quanorix.API.Test;
using csem.Log;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using csem.Serialization.ParameterNodes;
using csem.DataBinding;
using csem.Extensions;

namespace Quanorix.API.Hardware
{
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public class InterfaceBoard : NotifyPropertyChanged, IParameterNodeSerializable
    {
        private static InterfaceBoard _instance;
        /// <summary>
        /// Built on the first read of Instance. The constructor is public, so further boards with
        /// their own communicator can still be created beside it.
        /// </summary>
        public static InterfaceBoard Instance => _instance ?? (_instance = new InterfaceBoard());
        #region Attributes and features

        private Logger _logger;

        public double ReferenceEncoderResolution { get; set; } = 0.0001;

        public static double MeasurementResistorValue { get; set; } = 1.0;

        /// <summary>
        /// Supply voltage in volts that every POWER_VALUESET transition applies. It changes only
        /// through SetVDDValue, or through DetectEncoderMinVoltage (3.3 or 5) when it is 0 at a
        /// power-up from POWER_OFF. EncoderStatus checks it against the product's voltage options.
        /// </summary>
        public double VDD { get; private set; } = 5.0;

        /// <summary>
        /// True only while PrepareConfig is copying hardware memory into the memory maps;
        /// SettingRAM_PropertyChanged tests it before looking at a property name.
        /// </summary>
        private bool _init = false;

        /// <summary>
        /// Marks a mode command that was already sent but is not yet recorded in _mode. _setCTMode,
        /// _setP6Mode, _QTMode, _calibrate and _picProductToApp set it. A re-entered Mode
        /// assignment that finds it equal to its target sends nothing and puts it back to
        /// POWER_VALUESET, which serves as the idle value.
        /// </summary>
        private ModeEnum _requestedMode = ModeEnum.POWER_VALUESET;
        /// <summary>
        /// Mode last recorded by the setter; the outer switch of the setter branches on it, so it
        /// must always hold the mode the hardware was last driven into.
        /// </summary>
        private ModeEnum _mode = ModeEnum.POWER_VALUESET;

        /// <summary>
        /// Result of the last supply or mode command that the Mode setter sent. StartCT, StartAP,
        /// StartP6, StartQT and SetVDDValue return it, and EncoderStatus and PicProductStatus
        /// inspect its Status and ErrorCode. It is null until some transition assigns it, and it
        /// keeps an older result when a transition sends nothing.
        /// </summary>
        private Quanorix.API.Results.SupplyResult _supplyResult;

        private IEncoderCommmunication _encoderCommunicator;


        #region Board information
        /// <summary>
        /// Kind of board that was reported by the last Check3V in DetectEncoderMinVoltage, and
        /// reset to NONE by OpenUSB. CONTAINSPIC chooses the module reset in _resetSensor and the
        /// module paths in OTPMemoryDump and PrepareConfig.
        /// </summary>
        private BobEnum _connectedBoB = BobEnum.NONE;
        private bool _resetUponIndex = false;
        /// <summary>
        /// RAM configuration of the default chip, captured by StartRAM just before measurements
        /// start.
        /// </summary>
        private EncoderConfiguration _activeConfig;
        /// <summary>
        /// Chooses how StartRAM starts measurements, how ReadSingleMeasurement reads them and which
        /// counter StopEncoder stops; it defaults to NORMAL.
        /// </summary>
        private MeasurementModeEnum _measurementMode = MeasurementModeEnum.NORMAL;
        /// <summary>
        /// Filled from InitMode's single-chip flag each time _initMode runs; _readEncoderType reads
        /// a second chip and OTPMemoryDump dumps two chips only when it is true.
        /// </summary>
        private bool _isTwinChip = false;
        /// <summary>
        /// Filled by _initMode and cleared by OpenUSB. When true, reads, OTP writes and
        /// application-mode switching use the module's commands and flash parameters instead of
        /// direct chip OTP writes.
        /// </summary>
        private bool _isPicModule = false;

        /// <summary>
        /// Option that EncoderManager returns for VDD and the default chip in EncoderStatus; a null
        /// there means the product has no option for that voltage.
        /// </summary>
        private VoltageOption VoltageOption { get; set; }


        /// <summary>
        /// Determine the minimal assist FW version required for correct operation with the product
        /// </summary>
        /// <param name="p">Product to be operated</param>
        /// <returns>Minimal major, minor and dot version</returns>
        public (int, int, int) MinimalRequiredFW(Product.Product p)
        {
            // pic module requires version 5_4_0  because of internal packet size, LUT upload commands will go wrong
            if (p.Code.IsAbsoluteSensor || this.IsPicModule)
                return (5, 4, 5);
            // Example: a product whose code is not an absolute sensor, with no module attached,
            // needs 5.3.5, so CheckFirmware with this tuple rejects 5.3.4 and accepts 5.4.0.
            return (5, 3, 5);
        }

        public string MinimalRequiredFWString(Product.Product p)
        {
            // Builds the same v_major.minor.dot form whose fields CheckFirmware parses back, for
            // example v_5.4.5 for an absolute sensor or a module.
            return $"v_{MinimalRequiredFW(p).Item1}.{MinimalRequiredFW(p).Item2}.{MinimalRequiredFW(p).Item3}";
        }

        /// <summary>
        /// Raised again with this board as sender whenever the current communicator reports
        /// triggered measurement points; the event arguments pass through unchanged.
        /// </summary>
        public event EventHandler NewTriggeredMeasurementPointReceived;

        public bool IsConnected
        {
            // False without a communicator; otherwise the communicator is asked each time. Change
            // notifications come from EncoderCommunicator_ConnectionChanged.
            get { return this.HasEncoderCommunicator && this.EncoderCommunicator.IsConnected(); }
        }

        /// <summary>
        /// When true, measurement starts and reads use the reference-counter variants or pass the
        /// flag on to SSI and ADC reads. TRIGGERED mode in StartRAM requires it.
        /// </summary>
        public bool ReferenceAvailable { get; set; }

        public BobEnum ConnectedBoB
        {
            get
            {
                return this._connectedBoB;
            }
            private set
            {
                // ChangeProperty stores the value and raises the change notification, as in the
                // other properties that use it.
                this.ChangeProperty(ref this._connectedBoB, value);
            }
        }

        #region Assist 2 features
        /// <summary>
        /// Set by CheckFirmware. The setter is automatic, so CheckFirmware raises the FwOk
        /// notification itself.
        /// </summary>
        public bool FwOk { get; private set; }
        /// <summary>
        /// Set by CheckBoosterVoltage, which raises the HwOk notification itself.
        /// </summary>
        public bool HwOk { get; private set; }
        public bool ResetUponIndex
        {
            get { return this._resetUponIndex; }
            // The board offers only a switch: each ChangeZ0Count call switches the state and
            // reports the resulting state in actualValue. With up to two calls, either starting
            // state reaches the request. If the state already matches, the first call moves away
            // and the second comes back; if it does not match, the first call is enough.
            set
            {
                int cnttrial = 0;
                bool actualValue;
                do
                {
                    this.ChangeZ0Count(out actualValue);
                    cnttrial++;
                }
                while (actualValue != value && cnttrial < 2);
                // After two calls the state still differs, so the stored field is left unchanged.
                // The exception is raised before ChangeProperty runs.
                if (actualValue != value)
                {
                    throw new AssistException("Could not set ResetUponIndex");
                }
                this.ChangeProperty(ref this._resetUponIndex, value);
            }
        }

        /// <summary>
        /// States of the Mode setter's state machine. POWER_VALUESET means the encoder is powered
        /// at VDD with no other mode command in effect, and the marker field also uses it as the
        /// idle value.
        /// </summary>
        public enum ModeEnum
        {
            POWER_OFF, POWER_VALUESET, AP_MODE, CT_MODE, DAQ_ON, P6_MODE, QT_MODE
        }

        /// <summary>Index direction of a triggered measurement point (HIDCommunication.ReadABI).</summary>
        public enum FirstIndexDirection : sbyte { POSITIVE = 1 }

        public enum SecondIndexDirection : sbyte { NEGATIVE = -1 }

        public ModeEnum Mode
        {
            get
            {
                return this._mode;
            }
            // Drives every transition. The outer switch is the recorded mode and the inner switch
            // is the target. A branch sends the board commands for the change and may redirect
            // value to the mode actually reached. Transitions that are not handled throw
            // AssistException. Several branches assign Mode again, so this setter is re-entered,
            // and the _requestedMode marker keeps re-entered calls from sending commands twice.
            private set
            {
                #region Operation modes
                /* Operation modes
                 * POWER_OFF        : Encoder is unpowered
                 * POWER_VALUESET   : Encoder is powered to value VDD
                 * CT_MODE          : CT mode
                 * DAQ_ON           : DAQ on
                 * AP_MODE          : Application mode
                 * QT_MODE          : Quick test mode
                 * 
                 * Valid state transitions
                 * From         : to
                 * POWER_OFF    : POWER_VDD; P6_MODE; AP_MODE; QT_MODE
                 * POWER_VDD    : POWER_OFF; POWER_VDD; P6_MODE; CT_MODE; AP_MODE; QT_MODE
                 * P6_MODE      : POWER_OFF
                 * CT_MODE      : POWER_VDD: CT_MODE; POWER_OFF; AP_MODE; DAQ_ON
                 * DAQ_ON       : POWER_OFF; POWER_VDD; CT_MODE
                 * AP_MODE      : POWER_OFF
                 * QT_MODE      : POWER_OFF
                 */
                #endregion

                switch (this._mode)
                {
                    case ModeEnum.POWER_OFF:
                        switch (value)
                        {
                            case ModeEnum.POWER_VALUESET:
                                // VDD starts at 5.0 and is written only by SetVDDValue and here,
                                // so detection runs only after a caller passed 0 to SetVDDValue;
                                // the detected voltage then stays in VDD.
                                if (this.VDD == 0) // came from Power off, if argument not defined --> find a proper argument
                                {
                                    this.VDD = this.DetectEncoderMinVoltage();
                                }
                                // Applies the supply and waits 100 ms inside _setVdd; resetting
                                // the marker afterwards clears any request left over from before
                                // power-off.
                                this._supplyResult = this._setVdd(this.VDD);
                                this._requestedMode = ModeEnum.POWER_VALUESET;
                                break;
                            case ModeEnum.POWER_OFF:
                                // Resetting again while off is allowed, so ResetSensor works
                                // whatever the recorded mode is.
                                this._resetSensor();
                                break;
                            case ModeEnum.P6_MODE:
                                // On the first pass, _setP6Mode marks P6_MODE and sends it, and
                                // _initMode reads the chip flags and assigns Mode = P6_MODE from
                                // inside. That nested call lands in the else branch, which only
                                // clears the marker.
                                if (this._requestedMode != value)
                                {
                                    this._setP6Mode();
                                    this._supplyResult = this._initMode();
                                }
                                else
                                {
                                    this._requestedMode = ModeEnum.POWER_VALUESET;
                                }
                                break;
                            case ModeEnum.CT_MODE:
                                // Powers up through a nested POWER_VALUESET transition, then goes
                                // to CT_MODE from there, where the CT command and _initMode are
                                // sent.
                                if (this._requestedMode != value)
                                {
                                    this.Mode = ModeEnum.POWER_VALUESET;
                                    this.Mode = ModeEnum.CT_MODE;
                                }
                                break;
                            case ModeEnum.AP_MODE:
                                // From POWER_VALUESET the nested call sends the plain
                                // application-mode command, not the calibration used from CT_MODE.
                                if (this._requestedMode != value) // --> not cancelled, means POWER-OFF was short live before
                                {
                                    this.Mode = ModeEnum.POWER_VALUESET; // power up first
                                    this.Mode = ModeEnum.AP_MODE; // and send the calibration command
                                }
                                break;
                            case ModeEnum.QT_MODE:
                                // Powers up first; the nested QT_MODE transition from
                                // POWER_VALUESET then starts the electric test.
                                if (this._requestedMode != value)
                                {
                                    this.Mode = ModeEnum.POWER_VALUESET;
                                    this.Mode = ModeEnum.QT_MODE;
                                }
                                break;
                            // From POWER_OFF only DAQ_ON reaches this default; every other mode is
                            // handled above.
                            default:
                                // Combination of modes is not valid
                                throw new AssistException($"Invalid state transition from {this._mode} to {value}");
                        }
                        break;
                    case ModeEnum.POWER_VALUESET:
                        switch (value)
                        {
                            case ModeEnum.POWER_OFF:
                                // Reset from the powered state; _resetSensor picks the module
                                // reset when the board kind is CONTAINSPIC.
                                this._resetSensor();
                                break;
                            case ModeEnum.CT_MODE:
                                // _setCTMode marks and sends CT_MODE. _initMode then stores the
                                // turbo, twin-chip and module flags and records CT_MODE through a
                                // nested call that takes the else branch. _supplyResult takes the
                                // InitMode result, not the CT command result.
                                if (this._requestedMode != value)
                                {
                                    this._setCTMode();
                                    this._supplyResult = this._initMode();
                                }
                                else
                                {
                                    this._requestedMode = ModeEnum.POWER_VALUESET;
                                }
                                break;
                            case ModeEnum.AP_MODE:
                                // Sends the application-mode command directly and leaves the
                                // marker as it is, unlike CT_MODE to AP_MODE, which calibrates or
                                // uses the module switch.
                                if (this._requestedMode != value)
                                {
                                    this._supplyResult = this._applicationMode();
                                }
                                break;
                            case ModeEnum.P6_MODE:
                                // Same as the P6 path from POWER_OFF, except for the 500 ms wait
                                // between the P6 command and _initMode.
                                if (this._requestedMode != value)
                                {
                                    this._setP6Mode();
                                    System.Threading.Thread.Sleep(500);
                                    this._supplyResult = this._initMode();
                                }
                                else
                                {
                                    this._requestedMode = ModeEnum.POWER_VALUESET;
                                }
                                break;
                            case ModeEnum.QT_MODE:
                                // Sent without looking at the marker. _QTMode sets the marker to
                                // QT_MODE, and no transition out of QT_MODE resets it.
                                this._supplyResult = this._QTMode();
                                break;
                            case ModeEnum.POWER_VALUESET:
                                // Re-applies VDD while already powered, which is how SetVDDValue
                                // changes the voltage of a running encoder.
                                this._supplyResult = this._setVdd(this.VDD);
                                break;
                            // From POWER_VALUESET only DAQ_ON reaches this default.
                            default:
                                // Combination of modes is not valid
                                throw new AssistException($"Invalid state transition from {this._mode} to {value}");
                        }
                        break;
                    case ModeEnum.CT_MODE:
                        switch (value)
                        {
                            case ModeEnum.CT_MODE:
                                // Already in CT mode --> no action
                                break;
                            case ModeEnum.POWER_VALUESET:
                                // Leaving CT_MODE for plain power takes a reset and a fresh
                                // power-up at VDD through two nested transitions, then a 500 ms
                                // wait. The outer call then records POWER_VALUESET again.
                                this.Mode = ModeEnum.POWER_OFF;
                                this.Mode = ModeEnum.POWER_VALUESET;
                                System.Threading.Thread.Sleep(500);
                                break;
                            case ModeEnum.POWER_OFF:
                                this._resetSensor();
                                break;
                            case ModeEnum.AP_MODE:
                                // _calibrate and _picProductToApp set _requestedMode to AP_MODE
                                // before sending. On success they set Mode = AP_MODE from inside
                                // this call. That nested call finds _requestedMode equal to
                                // AP_MODE and takes the else branch, which clears the marker. On
                                // failure the encoder stays in CT mode: the marker is cleared here
                                // and CT_MODE is recorded below.
                                if (this._requestedMode != ModeEnum.AP_MODE)
                                {
                                    // A module switches to application mode with its own command
                                    // instead of calibrating the chip.
                                    if (!this.IsPicModule)
                                    {
                                        this._supplyResult = this._calibrate();
                                    }
                                    else
                                    {
                                        this._supplyResult = _picProductToApp();
                                    }
                                    if (this._supplyResult.Status != ResultStatus.Success)
                                    {
                                        this._requestedMode = ModeEnum.POWER_VALUESET;
                                        value = ModeEnum.CT_MODE;
                                    }
                                }
                                else
                                {
                                    this._requestedMode = ModeEnum.POWER_VALUESET;
                                }
                                break;
                            case ModeEnum.DAQ_ON:
                                // Sends DAQ to each chip that SendDAQ selects; the encoder is then
                                // recorded as DAQ_ON.
                                this.SendDAQ();
                                break;
                            // From CT_MODE, P6_MODE and QT_MODE reach this default.
                            default:
                                // Combination of modes is not valid
                                throw new AssistException($"Invalid state transition from {this._mode} to {value}");
                        }
                        break;
                    case ModeEnum.DAQ_ON:
                        switch (value)
                        {
                            case ModeEnum.POWER_VALUESET:
                                // Sending the DAQ command again ends DAQ_ON, so value is
                                // redirected and CT_MODE is recorded instead of POWER_VALUESET;
                                // VDD is not applied again.
                                this.SendDAQ();
                                value = ModeEnum.CT_MODE;
                                break;
                            case ModeEnum.CT_MODE:
                                // The same DAQ command leaves DAQ_ON for CT_MODE.
                                this.SendDAQ();
                                break;
                            case ModeEnum.POWER_OFF:
                                this._resetSensor();
                                break;
                            // From DAQ_ON only AP_MODE, P6_MODE and QT_MODE reach this default.
                            default:
                                // Combination of modes is not valid
                                throw new AssistException($"Invalid state transition from {this._mode} to {value}");
                        }
                        break;
                    case ModeEnum.AP_MODE:
                        // AP_MODE can be left only through POWER_OFF, which resets the sensor; any
                        // other target throws, including AP_MODE itself.
                        if (value == ModeEnum.POWER_OFF)
                            this._resetSensor();
                        else
                            // Combination of modes is not valid
                            throw new AssistException($"Invalid state transition from {this._mode} to {value}");
                        break;
                    case ModeEnum.P6_MODE:
                        // P6_MODE likewise accepts only POWER_OFF; _enableOTPWrite and
                        // _disableOTPWrite rely on ResetSensor to get out of it.
                        if (value == ModeEnum.POWER_OFF)
                            this._resetSensor();
                        else
                            // Combination of modes is not valid
                            throw new AssistException($"Invalid state transition from {this._mode} to {value}");
                        break;
                    case ModeEnum.QT_MODE:
                        // QT_MODE likewise accepts only POWER_OFF, so StartQT cannot be called
                        // twice without a reset in between.
                        if (value == ModeEnum.POWER_OFF)
                            this._resetSensor();
                        else
                            // Combination of modes is not valid
                            throw new AssistException($"Invalid state transition from {this._mode} to {value}");
                        break;
                }

                // Reached only when no branch threw. A redirect, such as the ones in the DAQ_ON
                // branch and after a failed calibration, has already changed value by this point.
                this.ChangeProperty(ref this._mode, value);
            }
        }

        public EncoderConfiguration ActiveConfiguration
        {
            get { return this._activeConfig; }
            private set
            {
                // Only StartRAM assigns it, from the default chip's RAM configuration.
                this.ChangeProperty(ref this._activeConfig, value);
            }
        }

        public MeasurementModeEnum MeasurementMode
        {
            get
            {
                return this._measurementMode;
            }
            set
            {
                // Refused in AP_MODE, so the mode must be changed before StartRAM enters
                // application mode or after StopEncoder powers off.
                if (this.Mode == ModeEnum.AP_MODE)
                {
                    throw new AssistException("Cannot set measurement mode while encoder is in application mode.");
                }
                this.ChangeProperty(ref this._measurementMode, value);
            }
        }

        /// <summary>
        /// Set from InitMode's turbo flag by _initMode and to true by TurboMode on success; nothing
        /// shown sets it back to false apart from _initMode.
        /// </summary>
        public bool IsTurboMode { get; set; }

        public bool IsTwinChip
        {
            get
            {
                return this._isTwinChip;
            }
            set
            {
                // Public setter, but _initMode overwrites it each time CT_MODE or P6_MODE is
                // entered.
                this.ChangeProperty(ref this._isTwinChip, value);
            }
        }

        public bool IsPicModule
        {
            get { return this._isPicModule; }
            private set
            {
                // Private; only OpenUSB clearing it and _initMode reading the board change it.
                this.ChangeProperty(ref this._isPicModule, value);
            }
        }


        public DeviceChipWaferData CurrentMemoryMapDeviceID { get; set; }

        #endregion
        #endregion
        #endregion
        #region Constructor
        /// <summary>
        /// Installs a HIDCommunication communicator. The EncoderCommunicator setter also subscribes
        /// this board to that communicator's connection and triggered-measurement events.
        /// </summary>
        public InterfaceBoard() : base(null)
        {
            this.EncoderCommunicator = new HIDCommunication();
            _logger = new Logger("InterfaceBoard");
        }

        private void EncoderCommunicator_TriggeredMeasurementPointsReceived(object sender, EventArgs e)
        {
            // The null-conditional call skips raising when there are no subscribers.
            this.NewTriggeredMeasurementPointReceived?.Invoke(this, e);
        }

        public bool AreDefaultSettingsUsed { get; private set; }

        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public bool IsThrowingExceptions { get; set; }

        #endregion

        #region Methods

        #region 5.1	InterfaceBoard - Control

        #region 5.1.1	InterfaceBoard - Control - USB Connection
        public async Task OpenUSB()
        {
            // Cleared first so that the board kind and module flag reflect only what
            // DetectEncoderMinVoltage and _initMode find on the new connection.
            this.ConnectedBoB = BobEnum.NONE;
            this.IsPicModule = false;

            try
            {
                if (this.HasEncoderCommunicator)
                {
                    // An open connection is dropped before connecting again, so a repeated OpenUSB
                    // starts from a clean link.
                    if (this.EncoderCommunicator.IsConnected())
                        this.EncoderCommunicator.Disconnect();

                    await this.EncoderCommunicator.Connect();
                }
                else
                {
                    throw new AssistCommunicationException(ErrorMessage.NO_COMMUNICATOR.ToDescriptionString());
                }
            }
            catch (Exception ex)
            {
                // Every exception is rewrapped as AssistCommunicationException with only its
                // message, including the no-communicator exception thrown inside the try; the
                // inner exception and stack are not kept.
                throw new AssistCommunicationException(ex.Message);
            }
        }

        public void CloseUSB()
        {
            try
            {
                // Without a communicator nothing happens; failures from Disconnect are rewrapped
                // with only their message.
                if (this.HasEncoderCommunicator)
                {
                    this.EncoderCommunicator.Disconnect();
                }
            }
            catch (Exception ex)
            {
                throw new AssistCommunicationException(ex.Message);
            }
        }
        #endregion

        #region 5.1.2	InterfaceBoard - Control - Sensor Initialization
        public EncoderStatusResult EncoderStatus()
        {
            // Clears any module product first, because this path identifies a plain encoder chip.
            EncoderManager.Instance.NullActivePicProduct();

            EncoderStatusResult result = new EncoderStatusResult();

            // Powers up if needed and enters CT_MODE. From AP_MODE, P6_MODE or QT_MODE the setter
            // throws here, so the encoder must be off, powered, in CT_MODE or in DAQ_ON. If it was
            // already in CT_MODE no command is sent, and the check below sees an older result.
            this.Mode = ModeEnum.CT_MODE;

            if (this._supplyResult.Status != Definitions.ResultStatus.Success)
            {
                // Only the current error and the no-sensor error are turned into exceptions; other
                // failing codes fall through, and identification still runs.
                switch (this._supplyResult.ErrorCode)
                {
                    case (int)AssistErrorCodes.CURRENT_ERROR: // ASSIST_ERROR_POWER_ERROR
                        throw new AssistEncoderSupplyException("Assist could not power up the encoder. Your application board may draw too much current.");
                    case (int)AssistErrorCodes.NO_SENSOR: // ASSIST_ERROR_NO_DEVICE
                        throw new AssistCommunicationException("No sensor detected. Check the connections between the Assist board and your sensor.");
                }
            }

            // The ?? 0 gives 0 for voltage and current when _supplyResult is null, though the
            // Status read above would already have thrown a NullReferenceException then.
            result.SupplyVoltage = this._supplyResult?.SupplyVoltage ?? 0;
            result.SupplyCurrent = this._supplyResult?.SupplyCurrent ?? 0;

            // Reads the identity registers, and _readEncoderType makes the matching product
            // active, so the next line reads that product.
            result.Code = this._readEncoderType();

            result.EncoderType = EncoderManager.Instance.ActiveProduct.ShortName;
            this.VoltageOption = EncoderManager.Instance.GetVoltageOption(this.VDD, EncoderManager.Instance.DefaultActiveChipIndex);

            if (VoltageOption == null)
            {
                EncoderManager.Instance.NullActiveProduct();
                throw new InvalidConfigurationException($"Vdd={this.VDD} is an invalid operating condition for the encoder.");
            }

            return result;
        }

        public PicProductFWResult PicProductStatus()
        {
            // Same precondition as EncoderStatus: the encoder must be off, powered, in CT_MODE or
            // in DAQ_ON, or the setter throws.
            this.Mode = ModeEnum.CT_MODE;

            if (this._supplyResult.Status != Definitions.ResultStatus.Success)
            {
                switch (this._supplyResult.ErrorCode)
                {
                    case (int)AssistErrorCodes.CURRENT_ERROR: // ASSIST_ERROR_POWER_ERROR
                        throw new AssistEncoderSupplyException("Assist could not power up the encoder. Your application board may draw too much current.");
                    case (int)AssistErrorCodes.NO_SENSOR: // ASSIST_ERROR_NO_DEVICE
                        throw new AssistCommunicationException("No sensor module detected. Check the connections between the Assist module driver board and your sensor.");
                }
            }

            // The module firmware revision carries the code that selects the module product in
            // EncoderManager.
            PicProductFWResult pfwresult = (this.GetPicProductFWRevision());
            EncoderManager.Instance.SetPicProduct(pfwresult.Code);

            // When a sensor switch fails, the count comes back without its final +1, for example 0
            // when the first switch fails, and it is compared as it is.
            ushort nbrOfEncoders = this.GetPicProductAttachedNumberOfEncoders().Value;
            if (nbrOfEncoders != EncoderManager.Instance.ActiveProduct.NumberOfChips)
            {
                throw new EncoderTypeNotSupportedException($"Detected {EncoderManager.Instance.ActivePicProduct.ShortName} with incorrect number of encoders ({nbrOfEncoders} in stead of {EncoderManager.Instance.ActiveProduct.NumberOfChips})");
            }
            // The identity check throws on a mismatch. A non-success status here marks the
            // returned result Failed instead, and that status comes from the first read of the
            // last chip.
            if (this._checkPicProductAttachedEncoders().Status != ResultStatus.Success)
            {
                pfwresult.Status = ResultStatus.Failed;
                pfwresult.Message = "Could not read all attached encoders";
            }

            return pfwresult;
        }

        public void OTPMemoryDump(string filename)
        {
            StringBuilder tekst = new StringBuilder();

            int nbrOfEncoders;
            // Counts 1 or 2 chips from IsTwinChip on a plain board, or asks the module how many
            // encoders it has.
            if (this.ConnectedBoB != BobEnum.CONTAINSPIC)
                nbrOfEncoders = (this.IsTwinChip ? 2 : 1);
            else
                nbrOfEncoders = GetPicProductAttachedNumberOfEncoders().Value;

            for (int i = 1; i <= nbrOfEncoders; i++)
            {
                tekst.AppendLine($"Encoder {i}");
                tekst.AppendLine("Address\tValue");

                // Selects the chip by its one-based number before reading; the register reads
                // below go to that chip.
                this.SetSensor(i);

                // OTP is dumped in three passes: the area before the LUT, then the area after the
                // LUT up to ADDR_OTP_END inclusive, then the LUT itself, so the LUT block is
                // listed last.
                for (ushort addr = HIDCommunication.ADDR_OTP_START; addr < (HIDCommunication.ADDR_OTP_LUT_START); addr++)
                {
                    byte value = (byte)this.Read(addr).Value;
                    tekst.AppendLine(string.Format("0x{0:X4}\t0x{1:X2}", addr, value));
                }
                for (ushort addr = (ushort)(HIDCommunication.ADDR_OTP_LUT_START + HIDCommunication.ADDR_OTP_LUT_LENGTH); addr <= HIDCommunication.ADDR_OTP_END; addr++)
                {
                    byte value = (byte)this.Read(addr).Value;
                    tekst.AppendLine(string.Format("0x{0:X4}\t0x{1:X2}", addr, value));
                }
                for (ushort addr = (HIDCommunication.ADDR_OTP_LUT_START); addr < (HIDCommunication.ADDR_OTP_LUT_START + HIDCommunication.ADDR_OTP_LUT_LENGTH); addr++)
                {
                    byte value = (byte)this.Read(addr).Value;
                    tekst.AppendLine(string.Format("0x{0:X4}\t0x{1:X2}", addr, value));
                }
            }
            // On a module board, each encoder also gets its core parameter values and the module's
            // LUT RAM, and the LUT words are printed with three hex digits because they hold 12
            // bits.
            if (this.ConnectedBoB == BobEnum.CONTAINSPIC)
            {
                //dump PicProduct FLASH + SecondChoice
                for (int i = 1; i <= nbrOfEncoders; i++)
                {
                    tekst.AppendLine($"PicProduct Flash SecondChoice ENC{i}");
                    tekst.AppendLine($"Address\tValue");

                    this.SetSensor(i);
                    for (ushort j = 0; j < Addressing.RANGE_PARAM_CORE.Length; j++)
                    {
                        byte value = (byte)this.ReadParameter(Addressing.RANGE_PARAM_CORE[j]).Value;
                        tekst.AppendLine(string.Format("0x{0:X2}\t0x{1:X2}", Addressing.RANGE_PARAM_CORE[j], value));
                    }

                    tekst.AppendLine($"PicProduct Flash LUT ENC{i}");
                    tekst.AppendLine($"Address\tValue");
                    for (ushort addr = Addressing.RAM_LUT_START; addr < Addressing.RAM_LUT_START + Addressing.RAM_LUT_LENGTH; addr++)
                    {
                        ushort value = this.ReadLUT(addr).Value;
                        tekst.AppendLine(string.Format("0x{0:X4}\t0x{1:X3}", addr, value));
                    }
                }

                tekst.AppendLine($"PicProduct Flash Parameters");
                tekst.AppendLine($"Address\tValue");
                // Module flash parameters 0 to 511 are read once after the per-encoder blocks, not
                // once for each encoder.
                for (ushort j = 0; j < 512; j++)
                {
                    ushort value = this.ReadPicProductParam(j).Value;
                    tekst.AppendLine(string.Format("0x{0:X4}\t0x{1:X4}", j, value));
                }
            }
            // WriteAllText creates or overwrites filename with the whole dump in one write.
            System.IO.File.WriteAllText(filename, tekst.ToString());
        }

        public FirmwareResult ReadFirmware()
        {
            // Forwards to the communicator; no communicator gives an AssistCommunicationException
            // here, unlike the AssistNoCommunicatorException of most wrappers.
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.ReadFirmware();
            }
            else
            {
                throw new AssistCommunicationException(ErrorMessage.NO_COMMUNICATOR.ToDescriptionString());
            }
        }

        /// <summary>
        /// Determine whether the assist FW is high enough for correct operation of the software
        /// </summary>
        /// <param name="readFW">Assist result with firmware version</param>
        /// <param name="majorVersion">Recommended minimal major version</param>
        /// <param name="minorVersion">Recommended minimal minor version</param>
        /// <param name="dotVersion">Recommended minimal dot version</param>
        /// <returns>Updated result</returns>
        public FirmwareResult CheckFirmware(FirmwareResult readFW, int majorVersion = 5, int minorVersion = 3, int dotVersion = 5)
        {
            // Splits on both '.' and '_' and takes fields 1 to 3, skipping field 0. A text of the
            // form v_5.4.5 gives v, 5, 4 and 5, which makes version 5.4.5. Fewer than four fields
            // throw IndexOutOfRangeException, and a field that is not a number throws
            // FormatException from int.Parse.
            string[] ver = readFW.Firmware.ToString().Split('.', '_');
            ushort[] intFW = new ushort[3];

            for (ushort i = 0; i < 3; i++)
            {
                intFW[i] = (ushort)int.Parse(ver[i + 1]);
            }

            // The comparison goes field by field. Against 5.4.5, the version 5.3.9 fails on minor,
            // 5.4.4 fails on dot, 5.4.5 passes, and 6.0.0 passes on major alone.
            if (intFW[0] < majorVersion || (intFW[0] == majorVersion && intFW[1] < minorVersion) || ((intFW[0] == majorVersion) && (intFW[1] == minorVersion) && intFW[2] < dotVersion))
            {
                readFW.Status = ResultStatus.Failed;
                readFW.ErrorCode = (int)ErrorMessage.CUSTOM;
                readFW.Message = "The firmware of your evaluation board is not compatible. Please update the firmware to the latest version.";
                this.FwOk = false;
            }
            else
            {
                readFW.Status = ResultStatus.Success;
                this.FwOk = true;
            }

            // FwOk has an automatic setter, so its change notification is raised here by name
            // after either outcome.
            this.RaisePropertyChanged("FwOk");

            return readFW;
        }

        /// <summary>
        /// Determine whether the assist FW meets the minimal requirements of the product
        /// </summary>
        /// <param name="p">Product to be operated</param>
        /// <param name="fw">Assist result with firmware version</param>
        /// <returns>True when the firmware is high enough</returns>
        public bool checkAssistFirmwareRequirements(Product.Product p, FirmwareResult fw)
        {
            (int, int, int) testFwVersion = this.MinimalRequiredFW(p);
            // The same FirmwareResult object is updated in place with Status and Message; only the
            // FwOk flag is returned, so callers that need the message read it from fw.
            this.CheckFirmware(fw, testFwVersion.Item1, testFwVersion.Item2, testFwVersion.Item3);
            return this.FwOk;
        }

        public FirmwareResult CheckBoosterVoltage(FirmwareResult readFW)
        {
            // Accepts 7.5 to 9.0 inclusive: 7.4 fails and sets HwOk false, and 9.0 passes. On a
            // pass the result's Status is left as it was, whereas CheckFirmware sets Success.
            if (readFW.BoosterVoltage < 7.5 || readFW.BoosterVoltage > 9.0)
            {
                readFW.Status = ResultStatus.Failed;
                readFW.ErrorCode = (int)ErrorMessage.CUSTOM;
                readFW.Message = "The booster voltage is outside expected bounds. There is a hardware issue with your evalutation board.";
                this.HwOk = false;
            }
            else
            {
                this.HwOk = true;
            }

            this.RaisePropertyChanged("HwOk");

            return readFW;
        }

        #endregion
        #endregion

        #region 5.2	InterfaceBoard - Device Identification
        public SerialNumber ReadOTPSerialNumber()
        {
            ReadParameterResult[] res = new ReadParameterResult[6];
            byte[] valueByte = new byte[6];
            // Reads the six serial-number bytes in the order of RANGE_OTP_SERIAL_NUMBER. The first
            // failed read returns a SerialNumber built without bytes. _writeSerialNumber compares
            // this result with the configured number to verify an OTP write.
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = this.Read(Addressing.RANGE_OTP_SERIAL_NUMBER[i]);
                if (res[i].Status != ResultStatus.Success)
                    return new SerialNumber(ConfigurationLocation.OTP);
                else
                    valueByte[i] = (byte)res[i].Value;
            }
            return new SerialNumber(ConfigurationLocation.OTP, valueByte);
        }

        public Tuple<byte, byte> ReadOTPLock()
        {
            // Reads the same two addresses that WriteOTPLock writes, keeping only the low byte of
            // each result; result status is not checked.
            byte lock1 = (byte)this.Read(971).Value;
            byte lock2 = (byte)this.Read(992).Value;
            return new Tuple<byte, byte>(lock1, lock2);
        }

        #endregion

        #region 5.3	InterfaceBoard - Measurements
        public BaseResult ReadSingleMeasurement(int nbrOfChips = 1)
        {
            // Picks the read from MeasurementMode and the product. DAQ reads ADC values of
            // nbrOfChips chips. NORMAL checks the module first, then SSI, SPI, and last the 32-bit
            // counter with or without reference. TRIGGERED and any other mode fall through to an
            // empty CommandResult.
            switch (this.MeasurementMode)
            {
                case Definitions.MeasurementModeEnum.DAQ:
                    return this.ReadMultiADC(nbrOfChips, this.ReferenceAvailable);
                case Definitions.MeasurementModeEnum.NORMAL:
                    // The module check comes before the product-code checks, so a module always
                    // uses its own SSI read whatever its product code says.
                    if (this.IsPicModule)
                    {
                        return this.ReadPicProductSSI(this.ReferenceAvailable);
                    }
                    if (EncoderManager.Instance.ActiveProduct.Code.IsSSI)
                    {
                        return this.ReadSSI(this.ReferenceAvailable);
                    }
                    else if (EncoderManager.Instance.ActiveProduct.Code.IsSPI)
                    {
                        //not implemented
                        return new BaseResult();
                    }
                    else if (this.ReferenceAvailable)
                    {
                        return this.ReadCounter32Ref();
                    }
                    else
                    {
                        return this.ReadCounter32();
                    }
            }
            return new CommandResult();
        }

        public void ReadRepeatMeasurement()
        {
        }


        #endregion

        #region 5.4	InterfaceBoard - Control
        public double DetectEncoderMinVoltage()
        {
            // Runs the board's 3 V check. A current error throws, and the reported board kind is
            // stored before the voltage is chosen.
            SupplyResult result = this.Check3V();

            if (result.ErrorCode == (int)AssistErrorCodes.CURRENT_ERROR) //ASSIST_ERROR_POWER_ERROR
                throw new AssistEncoderSupplyException("Assist could not power up the encoder. Your application board may draw too much current.");

            this.ConnectedBoB = result.ConnectedBoB;

            // SupplyCurrent above 0.5 with no board kind gives 3.3, and everything else gives 5.
            // For example, 0.6 with NONE gives 3.3, 0.6 with a module board gives 5, and 0.4 with
            // NONE gives 5.
            if ((result.SupplyCurrent > 0.5) && (this.ConnectedBoB == BobEnum.NONE))
            {
                return 3.3;
            }
            else
            {
                return 5;
            }
        }

        /// <summary>
        /// Set supply voltage to the encoder
        /// </summary>
        /// <param name="vdd">new supply voltage</param>
        /// <returns>supply result</returns>
        public SupplyResult SetVDDValue(double vdd, bool force=false)
        {
            // VDD is stored before the transition, so a transition that throws still leaves the
            // new value for the next power-up.
            this.VDD = vdd;
            // From POWER_OFF or POWER_VALUESET this applies the voltage. From CT_MODE it resets
            // and powers up again, and from DAQ_ON it only leaves DAQ for CT_MODE without applying
            // VDD. From AP_MODE, P6_MODE and QT_MODE it throws. A vdd of 0 makes a power-up from
            // POWER_OFF detect the voltage.
            this.Mode = ModeEnum.POWER_VALUESET;
            return this._supplyResult;
        }

        public void PrepareConfig()
        {
            // Reads the hardware into the active product's memory maps so that the OTP and RAM
            // configurations show the device; the flag is raised for the whole read and cleared at
            // the end.
            this._init = true;

            #region PicProduct
            // The module path needs both a module board and a module product with parameter
            // definitions; a module board without them is read as a plain chip below.
            if (this.ConnectedBoB == BobEnum.CONTAINSPIC && (EncoderManager.Instance.ActivePicProduct?.ParamDefinitions?.Count ?? 0) > 0)  //Connected to an encoder on a Module driver with a productboard wrapper
            {
                //Read values FLASH from Pic on Driverboard
                foreach (var item in EncoderManager.Instance.ActivePicProduct.FLASHConfig.Params)
                {
                    item.Value = this.ReadPicProductParam((ushort)item.Index).Value;
                }
                // Module RAM parameters start as a copy of what its flash holds.
                EncoderManager.Instance.ActivePicProduct.RAMConfig.CopyFrom(EncoderManager.Instance.ActivePicProduct.FLASHConfig);

                foreach (Product.Chip chip in EncoderManager.Instance.ActiveProduct.Chips)
                {
                    this.SetSensor(chip.ChipNbrInDevice);

                    // OTP image entries below the LUT start come straight from the selected chip's
                    // registers at each entry's OTPAddress.
                    for (ushort i = HIDCommunication.ADDR_OTP_START; i < Addressing.OTP_LUT_START; i++)
                    {
                        chip.MemoryMap.MemoryEntries[i].Data = (byte)this.Read(chip.MemoryMap.MemoryEntries[i].OTPAddress).Value;
                    }

                    //read LUT in the RAM to set eval OTP params properly
                    for (int i = 0; i < 128; i++)
                    {
                        ushort lut12bits1 = this.ReadLUT((ushort)(256 + 2 * i)).Value;
                        ushort lut12bits2 = this.ReadLUT((ushort)(257 + 2 * i)).Value;

                        byte byte3 = (byte)(lut12bits1);
                        byte byte4 = (byte)(lut12bits2);
                        byte byte5 = (byte)((((lut12bits1 >> 8) & 0x0F) + ((lut12bits2 >> 4) & 0xF0)));

                        chip.MemoryMap.MemoryEntries[(ushort)(Addressing.OTP_LUT_START + 3 * i)].Data = byte3;
                        chip.MemoryMap.MemoryEntries[(ushort)(Addressing.OTP_LUT_START + 3 * i + 1)].Data = byte4;
                        chip.MemoryMap.MemoryEntries[(ushort)(Addressing.OTP_LUT_START + 3 * i + 2)].Data = byte5;
                    }

                    //read params in the flash of the PicProduct
                    ushort param1 = this.ReadPicProductParam(EncoderManager.Instance.ActivePicProduct.FLASHConfig.AddrSN1).Value;
                    ushort param2 = this.ReadPicProductParam(EncoderManager.Instance.ActivePicProduct.FLASHConfig.AddrSN2).Value;
                    ushort param3 = this.ReadPicProductParam(EncoderManager.Instance.ActivePicProduct.FLASHConfig.AddrSN3).Value;

                    // Each remaining OTP entry up to 1023 takes its value from one source. Core
                    // entries come from the module parameter at the matching RANGE_PARAM_CORE
                    // index, serial-number bytes from three flash parameters, and the LUT option
                    // from its flash parameter. Anything else is read from the chip.
                    for (ushort j = (ushort)(Addressing.OTP_LUT_START + Addressing.OTP_LUT_LENGTH); j < 1024; j++)
                    {
                        int coreindex = Array.IndexOf(Addressing.RANGE_OTP_CORE, j);
                        int SNindex = Array.IndexOf(Addressing.RANGE_OTP_SERIAL_NUMBER, j);
                        if (coreindex >= 0)
                        {
                            chip.MemoryMap.MemoryEntries[j].Data = (byte)this.ReadParameter(Addressing.RANGE_PARAM_CORE[coreindex]).Value;
                        }
                        else if (SNindex >= 0)
                        {
                            // The three 16-bit flash parameters are split high byte first: SN1 =
                            // 0x1234 gives 0x12 in serial byte 0 and 0x34 in byte 1, and SN2 and
                            // SN3 fill bytes 2 to 5 the same way.
                            switch (SNindex)
                            {
                                case 0:
                                    chip.MemoryMap.MemoryEntries[j].Data = (byte)(param1 >> 8);
                                    break;
                                case 1:
                                    chip.MemoryMap.MemoryEntries[j].Data = (byte)(param1 & 0xFF);
                                    break;
                                case 2:
                                    chip.MemoryMap.MemoryEntries[j].Data = (byte)(param2 >> 8);
                                    break;
                                case 3:
                                    chip.MemoryMap.MemoryEntries[j].Data = (byte)(param2 & 0xFF);
                                    break;
                                case 4:
                                    chip.MemoryMap.MemoryEntries[j].Data = (byte)(param3 >> 8);
                                    break;
                                case 5:
                                    chip.MemoryMap.MemoryEntries[j].Data = (byte)(param3 & 0xFF);
                                    break;
                            }
                        }
                        else if (j == Addressing.OTP_LUT_OPTION)
                        {
                            chip.MemoryMap.MemoryEntries[j].Data = (byte)ReadPicProductParam(EncoderManager.Instance.ActivePicProduct.FLASHConfig.AddrLUTOption).Value;
                        }
                        else
                        {
                            chip.MemoryMap.MemoryEntries[j].Data = (byte)this.Read(chip.MemoryMap.MemoryEntries[j].OTPAddress).Value;
                        }
                    }

                    //update RAM configuration
                    chip.MemoryMap.UpdateConfigurations();
                    chip.MemoryMap.ConfigurationRAM.CopyFrom(chip.MemoryMap.ConfigurationOTP);
                }
            }
            #endregion
            #region Non Pic
            else
            {
                foreach (Product.Chip chip in EncoderManager.Instance.ActiveProduct.Chips)
                {
                    this.SetSensor(chip.ChipNbrInDevice);

                    foreach (MemoryEntry entry in chip.MemoryMap.MemoryEntries.Values)
                    {
                        // Every entry's OTP value is read. Its RAM value is read only where the
                        // entry has a valid RAM address, and each read goes to the chip selected
                        // just above.
                        entry.Data = (byte)this.Read(entry.OTPAddress).Value;
                        if (entry.IsRAMAddressValid)
                        {
                            entry.RAMData = (byte)this.Read(entry.RAMAddress).Value;
                        }
                    }

                    //update RAM configuration
                    chip.MemoryMap.UpdateConfigurations();
                    chip.MemoryMap.ConfigurationRAM.CopyFrom(chip.MemoryMap.ConfigurationOTP);
                }
            }
            #endregion

            this._init = false;
        }
        public void StartRAM()
        {
            #region Check if all configuration data is valid
            // The null-conditional makes a missing product compare as false, so a missing product
            // and a product without chips both throw below before anything is sent.
            if (EncoderManager.Instance.ActiveProduct?.Chips.Count > 0)
            {
                foreach (Product.Chip chip in EncoderManager.Instance.ActiveProduct?.Chips)
                {
                    // All four core settings must exist on every chip's RAM configuration before
                    // anything is sent to the hardware.
                    if (chip.MemoryMap.ConfigurationRAM?.Core?.Orientation == null ||
                        chip.MemoryMap.ConfigurationRAM?.Core?.Resolution == null ||
                        chip.MemoryMap.ConfigurationRAM?.Core?.MaxSpeed == null ||
                        chip.MemoryMap.ConfigurationRAM?.Core?.Voltage == null)
                    {
                        throw new InvalidConfigurationException("Encoder cannot be started since the encoder configuration is not valid.");
                    }
                }
            }
            else
            { 
                throw new InvalidConfigurationException("Encoder cannot be started since the encoder configuration is not valid."); 
            }
            #endregion

            #region Set voltage settings
            // Any voltage code other than V3V3 gives 5 V. SetVDDValue throws from AP_MODE, P6_MODE
            // and QT_MODE, so a running encoder must be stopped or reset before StartRAM.
            if (EncoderManager.Instance.DefaultActiveChip.MemoryMap.ConfigurationRAM.Core.Voltage.Code == (short)VoltageOption.CodeEnum.V3V3)
                this.SetVDDValue(3.3);
            else
                this.SetVDDValue(5);
            this.Mode = ModeEnum.CT_MODE;

            #endregion

            // Writes core and LUT RAM settings for each chip index. Each write makes sure of
            // CT_MODE again and selects the chip by its number in the device.
            foreach (Product.Chip chip in EncoderManager.Instance.ActiveProduct.Chips)
            {
                this._writeConfig(ConfigurationLocation.RAM, chip.ChipIndex);
            }

            #region Initialize measurements
            this.ActiveConfiguration = EncoderManager.Instance.DefaultActiveChip.MemoryMap.ConfigurationRAM;
            // Switches on the field, the value that the MeasurementMode property returns.
            switch (this._measurementMode)
            {
                case MeasurementModeEnum.NORMAL:
                    // CT_MODE to AP_MODE calibrates, or uses the module switch. A failed
                    // calibration records CT_MODE without throwing, and measurement start below
                    // still runs.
                    this.Mode = ModeEnum.AP_MODE;
                    // The resolution option is passed on as the SSI frame length for SSI products;
                    // the other product paths do not use it.
                    this._startApplicationModeMeasurements(this.ActiveConfiguration.Core.Resolution.Option);
                    break;
                case MeasurementModeEnum.DAQ:
                    // Each chip's DAQ settings are copied from its RAM parameters into registers
                    // before the DAQ command is sent to all selected chips.
                    foreach (var chip in EncoderManager.Instance.ActiveProduct.Chips)
                    {
                        this._copyDAQConfigFromParamToReg(chip.ChipIndex);
                    }
                    this.Mode = ModeEnum.DAQ_ON;
                    break;
                case MeasurementModeEnum.TRIGGERED:
                    this.Mode = ModeEnum.AP_MODE;
                    // AP_MODE is entered and 500 ms pass before the reference check, so without a
                    // reference the encoder is left in application mode when this throws.
                    System.Threading.Thread.Sleep(500);
                    if (this.ReferenceAvailable)
                    {
                        this._startABI(EncoderManager.Instance.DefaultActiveChipIndex);
                        break;
                    }
                    else
                    {
                        throw new AssistException("Triggered measurement mode can only be launched with reference encoder available.");
                    }
            }
            #endregion
        }

        private void _startApplicationModeMeasurements(int serialLength = 16)
        {
            // The order matters: the module check comes first, then SSI, then SPI, and only then
            // the incremental counters on the default chip, with or without reference. The 500 ms
            // waits follow SSI starts but come before counter starts.
            if (this.IsPicModule)
            {
                this._startPicProductSSI();
                System.Threading.Thread.Sleep(500);
            }
            else if (EncoderManager.Instance.ActiveProduct.Code.IsSSI)
            {
                this._startSSI(serialLength);
                System.Threading.Thread.Sleep(500);
            }
            else if (EncoderManager.Instance.ActiveProduct.Code.IsSPI)
            {
                // DO nothing --> Absolute SPI not yet supported for displaying errors
            }
            else
            {
                System.Threading.Thread.Sleep(500);
                if (this.ReferenceAvailable)
                {
                    this._startCounterRef(EncoderManager.Instance.DefaultActiveChipIndex);
                }
                else
                {
                    this._startCounter(EncoderManager.Instance.DefaultActiveChipIndex);
                }
            }
        }

        public void StartOTP()
        {
        }

        public void StopEncoder()
        {
            // Stops the counter that the mode started. DAQ stops only the reference counter, and
            // only when one is used. TRIGGERED and any other mode stop no counter before the
            // reset.
            switch (this.MeasurementMode)
            {
                case MeasurementModeEnum.DAQ:
                    if (this.ReferenceAvailable)
                    {
                        this.stopCounterRef();
                    }
                    break;
                case MeasurementModeEnum.NORMAL:
                    if (this.ReferenceAvailable)
                    {
                        this.stopCounterRef();
                    }
                    else
                    {
                        this.stopCounter();
                    }
                    break;
            }

            // Powers off through the setter, which resets the sensor from any recorded mode, so
            // StopEncoder always succeeds in changing mode once the counters stop.
            this.Mode = ModeEnum.POWER_OFF;
        }


        /// <summary>
        /// writes the config to the otp, last written config is shown on the encoder after a powerup or reset
        /// </summary>
        /// <param name="config"></param>
        /// <param name="index"></param>
        public void WriteOTPConfig(EncoderConfigurationBase config, int index)
        {
            #region permission check
            // Only the type and StorageLocation of config are read; the bytes written come from
            // the chip's memory map built by CreateCoreScript, CreateLUTScript and CreateSNScript.
            // A config of none of the four types does nothing.
            if (config is EncoderConfiguration sensorConfig)
            {
                if (EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.CanWrite)
                {
                    // A full configuration burns core, LUT and serial number in that order; each
                    // step enters CT_MODE and selects the chip again.
                    this._writeCoreConfig(sensorConfig.StorageLocation, index);
                    this._writeLUT(sensorConfig.StorageLocation, index);
                    this._writeSerialNumber(index);
                }
                else if (EncoderManager.Instance.ActiveProduct.Code.IsITSensor && index != EncoderManager.Instance.DefaultActiveChipIndex) //special case for 1C-IT where nonmain chip has CANNOT_WRITE also but not written
                {
                    // On a non-main IT-sensor chip the core and serial number are written but the
                    // LUT is not.
                    if (EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.Core.CanWrite &&
                        (EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN.CanWriteSN1 ||
                        EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN.CanWriteSN2 ||
                        EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN.CanWriteSN3))
                    {
                        this._writeCoreConfig(sensorConfig.StorageLocation, index);
                        this._writeSerialNumber(index);

                    }
                    else
                    {
                        throw new OTPMemoryHasAlreadyBeenWrittenException("Cannot write the configuration to the OTP memory since the OTP was already written.");
                    }
                }
                else
                {
                    throw new OTPMemoryHasAlreadyBeenWrittenException("Cannot write the configuration to the OTP memory since the OTP was already written.");
                }
            }
            else if (config is CoreEncoderConfiguration coreConfig)
            {
                if (EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.Core.CanWrite)
                {
                    this._writeCoreConfig(config.StorageLocation,index);
                }
                else
                {
                    throw new OTPMemoryHasAlreadyBeenWrittenException("Cannot write the Config to the OTP memory since this section of the OTP was already written.");
                }
            }
            else if (config is EncoderLUT lutConfig)
            {
                if (EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.LUT.CanWrite)
                {
                    this._writeLUT(config.StorageLocation, index);
                }
                else if (!(EncoderManager.Instance.ActiveProduct.Code.IsITSensor && index != EncoderManager.Instance.DefaultActiveChipIndex))//special case for IT sensors, since only the main chip should have the LUT
                {
                    throw new OTPMemoryHasAlreadyBeenWrittenException("Cannot write the LUT to the OTP memory since the OTP already contains another LUT.");
                }
            }
            else if (config is SerialNumber serialNumberConfig)
            {
                // The serial number can be written while any one of its three slots is still free.
                if (EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN.CanWriteSN1 ||
                    EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN.CanWriteSN2 ||
                    EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN.CanWriteSN3)
                {
                    this._writeSerialNumber(index);
                }
                else
                {
                    throw new OTPMemoryHasAlreadyBeenWrittenException("Cannot write the serial number to the OTP memory since the OTP already contains another serial number.");
                }
            }

            #endregion

        }

        public void WriteOTPLock(Tuple<byte, byte> locks)
        {
            // Writes each byte to the same address that ReadOTPLock reads, with no switch into
            // P6_MODE here and no check of either result.
            this.WriteOTP(971, locks.Item1);
            this.WriteOTP(992, locks.Item2);
        }
        #endregion

        #region 5.5	InterfaceBoard - Communication
        public PicProductFWResult GetPicProductFWRevision()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.GetPicProductFWVersion();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

       

        public void WritePicProductFlash(Dictionary<int, EncoderConfigurationBase> flashConfigData)
        {

            // Enters CT_MODE first; every write below also checks this and selects its chip.
            if (this.Mode != ModeEnum.CT_MODE)
            {
                this.StartCT();
            }
            // The keys are chip indices into ActiveProduct.Chips; the values supply only
            // StorageLocation, and the data comes from each chip's memory map.
            foreach (var item in flashConfigData)
            {
                this._writeCoreConfig(item.Value.StorageLocation, item.Key);
                this._writeLUT(item.Value.StorageLocation, item.Key);
                this._writeSerialNumber(item.Key);
            }
            // Commits the module flash, waits 100 ms, and then resets through the setter so that
            // the module loads the new values; Mode ends as POWER_OFF.
            this.EncoderCommunicator.WritePicProductFlash();
            System.Threading.Thread.Sleep(100);

            this.ResetSensor();
        }

        #endregion
        #region Memory management

        private void SettingRAM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!this._init)
            {
                switch (e.PropertyName)
                {
                    case "SN1":

                        break;
                    case "SN2":

                        break;
                    case "SN3":

                        break;
                    case "Entries":

                        break;
                    case "Orientation":

                        break;
                    case "MaxSpeed":

                        break;
                    case "Resolution":

                        break;
                }
            }
        }


        #endregion

        #region Mode control

        public SupplyResult Check2V()
        {
            if (this.HasEncoderCommunicator)
            {
                SupplyResult result = this.EncoderCommunicator.Check2V();
                // Stamps the commanded voltage as 2 on the result. Without a communicator an error
                // result is returned, not thrown, unlike most wrappers here.
                result.CommandedSupplyVoltage = 2;

                return result;
            }
            else
            {
                return new SupplyResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        public SupplyResult Check3V()
        {
            if (this.HasEncoderCommunicator)
            {
                SupplyResult result = this.EncoderCommunicator.Check3V();
                // Stamps 3 as the commanded voltage; DetectEncoderMinVoltage reads the current and
                // board kind from this result.
                result.CommandedSupplyVoltage = 3;

                return result;
            }
            else
            {
                return new SupplyResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        public SupplyResult StartCT()
        {
            // Powers up first when the encoder is off. From AP_MODE, P6_MODE or QT_MODE the CT
            // transition throws, and from DAQ_ON it sends DAQ again.
            if (this.Mode == ModeEnum.POWER_OFF)
            {
                this.Mode = ModeEnum.POWER_VALUESET;
            }
            this.Mode = ModeEnum.CT_MODE;
            // Returns the last supply result, which comes from an earlier command when the encoder
            // was already in CT_MODE.
            return this._supplyResult;
        }

        public SupplyResult Calibrate()
        {
            if (this.HasEncoderCommunicator)
            {
                // Sends calibration directly without going through the setter, so Mode and
                // _requestedMode stay unchanged even though the encoder may move to application
                // mode.
                return this.EncoderCommunicator.Calibrate(false);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        public SupplyResult StartAP()
        {
            if (this.Mode == ModeEnum.POWER_OFF)
            {
                this.Mode = ModeEnum.POWER_VALUESET;
            }
            // From POWER_VALUESET this sends the plain application-mode command; from CT_MODE it
            // calibrates or uses the module switch first.
            this.Mode = ModeEnum.AP_MODE;
            return this._supplyResult;
        }

        public SupplyResult StartP6()
        {
            // There is no power-up step, because the setter sends P6 from POWER_OFF or
            // POWER_VALUESET directly; from any other mode it throws.
            this.Mode = ModeEnum.P6_MODE;
            return this._supplyResult;
        }

        public SupplyResult StartQT()
        {
            if (this.Mode == ModeEnum.POWER_OFF)
            {
                this.Mode = ModeEnum.POWER_VALUESET;
            }
            // From POWER_VALUESET this starts the electric test that GetQTPinFreq later reads.
            this.Mode = ModeEnum.QT_MODE;
            return this._supplyResult;
        }

        #endregion

        #region EncoderCommunicator

        private void EncoderCommunicator_ConnectionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the communicator's IsConnected change is passed on, raised under this board's
            // IsConnected name.
            if (e.PropertyName == nameof(IEncoderCommmunication.IsConnected))
            {
                this.RaisePropertyChanged(nameof(this.IsConnected));
            }
        }

        private CommandResult _setCTMode()
        {
            if (this.HasEncoderCommunicator)
            {
                CommandResult result = this.EncoderCommunicator.SetCTMode();
                // The marker is set after the command whatever its status; the setter ignores this
                // CommandResult and keeps the _initMode result instead.
                this._requestedMode = ModeEnum.CT_MODE;

                return result;
            }
            else
            {
                return new CommandResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        private CommandResult _setP6Mode()
        {
            if (this.HasEncoderCommunicator)
            {
                CommandResult result = this.EncoderCommunicator.SetP6Mode();
                // Marks P6_MODE so that _initMode's nested assignment records P6_MODE without
                // sending the command again.
                this._requestedMode = ModeEnum.P6_MODE;

                return result;
            }
            else
            {
                return new CommandResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        private SupplyResult _initMode()
        {
            if (this.HasEncoderCommunicator)
            {
                InitModeResult result = this.EncoderCommunicator.InitMode();
                // Stores the board's turbo, twin-chip and module flags each time CT_MODE or
                // P6_MODE is entered; later reads and writes depend on these flags.
                this.IsTurboMode = result.IsTurbo;
                this.IsTwinChip = !result.IsSingleChip;
                this.IsPicModule = result.IsPicModule;
                // This assigns Mode again from inside the outer setter, which is still in its
                // POWER_VALUESET or POWER_OFF branch. Because _setCTMode or _setP6Mode already set
                // _requestedMode to the target, the nested call sends nothing and only resets
                // _requestedMode to POWER_VALUESET. Then it records the new mode, and the outer
                // setter records it once more.
                if (_requestedMode == ModeEnum.P6_MODE || _requestedMode == ModeEnum.CT_MODE)
                    Mode = _requestedMode;
                return result;
            }
            else
            {
                return new SupplyResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        private SupplyResult _applicationMode()
        {
            if (this.HasEncoderCommunicator)
            {
                // Sends the application-mode command without calibration and without touching the
                // marker.
                return this.EncoderCommunicator.ApplicationMode();
            }
            else
            {
                return new SupplyResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        private SupplyResult _QTMode()
        {
            if (this.HasEncoderCommunicator)
            {
                SupplyResult result = this.EncoderCommunicator.ElectricTest();
                // Marks QT_MODE after starting the electric test; the POWER_VALUESET to QT_MODE
                // case does not read the marker.
                this._requestedMode = ModeEnum.QT_MODE;

                return result;
            }
            else
            {
                return new SupplyResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        private SupplyResult _calibrate()
        {
            if (this.HasEncoderCommunicator)
            {
                // The marker must be set before the command, so that the nested Mode = AP_MODE
                // below takes the setter's else branch instead of calibrating again.
                this._requestedMode = ModeEnum.AP_MODE;
                SupplyResult result = this.EncoderCommunicator.Calibrate(false);

                if (result.Status == ResultStatus.Success)
                {
                    this.Mode = ModeEnum.AP_MODE;
                }

                return result;
            }
            else
            {
                return new SupplyResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        private SupplyResult _picProductToApp()
        {
            if (this.HasEncoderCommunicator)
            {
                // Same marker order as _calibrate, with the module's own switch to application
                // mode.
                this._requestedMode = ModeEnum.AP_MODE;
                SupplyResult result = this.EncoderCommunicator.PicProductToAppMode();

                if (result.Status == ResultStatus.Success)
                {
                    this.Mode = ModeEnum.AP_MODE;
                }

                return result;
            }
            else
            {
                return new SupplyResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        public ReadParameterResult GetPicProductAttachedNumberOfEncoders()
        {
            if (this.HasEncoderCommunicator)
            {
                ReadParameterResult result = new ReadParameterResult();
                result.Status = ResultStatus.Success;
                result.Value = 0;
                // Steps ChangeSensor four times and keeps the highest zero-based index reported.
                // For example, replies 1, 0, 1 and 0 give a maximum of 1 and a count of 2. A
                // failed step returns at once with that step's status and no +1.
                for (int i = 1; i <= 4; i++)//nothing higher then 4 supported for now
                {
                    ReadParameterResult sensorResult = this.EncoderCommunicator.ChangeSensor();
                    if (sensorResult.Status != ResultStatus.Success)
                    {
                        result.Status = sensorResult.Status;
                        return result;
                    }
                    if (sensorResult.Value > result.Value)
                        result.Value = sensorResult.Value;
                }
                result.Value++; //0 indexed at nodule, starts at one in software

                return result;
            }
            else
            {
                return new ReadParameterResult(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        private CommandResult _checkPicProductAttachedEncoders()
        {
            CommandResult result = new CommandResult();
            foreach (Chip chip in EncoderManager.Instance.ActiveProduct.Chips)
            {
                // Each chip is selected by its number in the device before its identity registers
                // are read.
                this.SetSensor(chip.ChipNbrInDevice);
                ReadParameterResult msbResult = this.Read(HIDCommunication.ADDR_ENCODER_ID_PACKAGE[0]);
                result.Status = msbResult.Status;
                ushort lsb = this.Read(HIDCommunication.ADDR_ENCODER_ID_PACKAGE[1]).Value;
                // Registers return one byte each, so the package id is the first byte shifted up
                // by 8 joined with the second; for example 0x01 and 0x23 give 0x0123.
                ushort encoderPackageId = (ushort)((msbResult.Value << 8) | lsb);
                ushort encoderTypeId = this.Read(HIDCommunication.ADDR_ENCODER_ID_TYPE).Value;
                ushort encoderChipVersion = this.Read(HIDCommunication.ADDR_CHIPVERSION).Value;
                ushort encoderIOControl = this.Read(HIDCommunication.ADDR_OTP_C1_IOCONFIGCTRL).Value;
                // The package id may match exactly or with its high byte set to 0xFF, so an
                // expected 0x0042 accepts 0x0042 and 0xFF42. Type, chip version and the IO control
                // register, compared against the memory map entry, must match exactly.
                if ((encoderPackageId != chip.Constants[Product.Product.ConstantsEnum.ENC_PACKAGE] && encoderPackageId != (chip.Constants[Product.Product.ConstantsEnum.ENC_PACKAGE] | 0xFF00)) ||
                    encoderTypeId != chip.Constants[Product.Product.ConstantsEnum.ENC_TYPE] ||
                    encoderChipVersion != GlobalDefinitions.ChipVersionCode(EncoderManager.Instance.ActiveProduct.ChipVersion) ||
                    encoderIOControl != chip.MemoryMap.MemoryEntries[HIDCommunication.ADDR_OTP_C1_IOCONFIGCTRL].Data)
                {
                    throw new EncoderTypeNotSupportedException($"Product {EncoderManager.Instance.ActiveProduct.ShortName}.\nThe configuration (P=0x{ encoderPackageId:X4}, E=0x{ encoderTypeId:X2}, V=0x{ encoderChipVersion:X2}, I=0x{ encoderIOControl:X2}) of the attached encoder number {chip.ChipNbrInDevice } is not as expected.");
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the identification registers of the attached encoder chip(s) and selects the matching product.
        /// </summary>
        /// <returns>The product code read from the encoder</returns>
        private Product.ProductCode _readEncoderType()
        {
            // Chip 1 is always read first, so the package, type, version and IO control of chip 1
            // make up the main part of the product code.
            this.SetSensor(1);

            ushort packageMsb = this.Read(HIDCommunication.ADDR_ENCODER_ID_PACKAGE[0]).Value;
            ushort packageLsb = this.Read(HIDCommunication.ADDR_ENCODER_ID_PACKAGE[1]).Value;

            ushort packageId = (ushort)((packageMsb << 8) | packageLsb);

            ReadParameterResult type = this.Read(HIDCommunication.ADDR_ENCODER_ID_TYPE);

            ReadParameterResult version = this.Read(HIDCommunication.ADDR_CHIPVERSION);

            ReadParameterResult control1 = this.Read(HIDCommunication.ADDR_OTP_C1_IOCONFIGCTRL);
            ReadParameterResult control2 = this.Read(HIDCommunication.ADDR_OTP_C2_IOCONFIGCTRL);
            // When the second IO control register reads 0xFF, the first is used; for example, 0xFF
            // and 0x05 give 0x05.
            ushort control = control2.Value == 0xFF ? control1.Value : control2.Value;

            ushort controlChip2 = 0;
            ReadParameterResult type2 = new ReadParameterResult();
            // A second chip adds its type and IO control; on a single chip both stay 0 in the
            // product code.
            if (this.IsTwinChip == true)
            {
                this.SetSensor(2);
                type2 = this.Read(HIDCommunication.ADDR_ENCODER_ID_TYPE);

                control1 = this.Read(HIDCommunication.ADDR_OTP_C1_IOCONFIGCTRL);
                control2 = this.Read(HIDCommunication.ADDR_OTP_C2_IOCONFIGCTRL);
                controlChip2 = control2.Value == 0xFF ? control1.Value : control2.Value;
            }

            Product.ProductCode productcode = new Product.ProductCode(packageId, (byte)type.Value, (byte)version.Value, (byte)control, this.IsTwinChip, (byte)type2.Value, (byte)controlChip2);
            // Makes the code's product active in EncoderManager; EncoderStatus reads that active
            // product right after.
            EncoderManager.Instance.SetProduct(productcode);

            return productcode;
        }




        private void _writeConfig(ConfigurationLocation loc, int index)
        {
            // Core before LUT. Both select the chip and make sure of CT_MODE, so either may power
            // up or reset the encoder along the way.
            this._writeCoreConfig(loc, index);
            this._writeLUT(loc, index);
        }

        private void _writeCoreConfig(ConfigurationLocation loc, int index)
        {

            // Enters CT_MODE when not in it. StartCT powers up from POWER_OFF and throws from
            // AP_MODE, P6_MODE or QT_MODE.
            if (this.Mode != ModeEnum.CT_MODE)
            {
                this.StartCT();
            }

            this.SetSensor(EncoderManager.Instance.ActiveProduct.Chips[index].ChipNbrInDevice);

            switch (loc)
            {
                case ConfigurationLocation.RAM:
                    // The chip's current value of parameter 2 is read into RAM entry 2 before
                    // CreateCoreScript builds the RAM script.
                    EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[2].RAMData = (byte)ReadParameter(2).Value;

                    Tuple<ushort, byte>[] script = EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.CreateCoreScript(ConfigurationLocation.RAM, this.IsPicModule);
                    this.WriteParam(script);
                    // Module RAM parameters are written only with the default chip, because the
                    // module holds one shared parameter set.
                    if (this.IsPicModule && index == EncoderManager.Instance.DefaultActiveChipIndex)
                    {
                        foreach (var item in EncoderManager.Instance.ActivePicProduct.RAMConfig.Params)
                        {
                            this.WritePicProductParam((ushort)item.Index, item.Value);
                        }
                    }

                    break;
                case ConfigurationLocation.OTP:
                    // All four core settings must exist on the chip's RAM configuration before
                    // anything is written to OTP or to flash.
                    if (EncoderManager.Instance.ActiveProduct?.Chips[index]?.MemoryMap.ConfigurationRAM?.Core?.Orientation != null &&
                        EncoderManager.Instance.ActiveProduct?.Chips[index]?.MemoryMap.ConfigurationRAM?.Core?.Resolution != null &&
                        EncoderManager.Instance.ActiveProduct?.Chips[index]?.MemoryMap.ConfigurationRAM?.Core?.MaxSpeed != null &&
                        EncoderManager.Instance.ActiveProduct?.Chips[index]?.MemoryMap.ConfigurationRAM?.Core?.Voltage != null)
                    {
                        EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.MemoryEntries[936].Data = (byte)this.Read(936).Value;     //this register has the option for VDD reduction

                        Tuple<ushort, byte>[] script2 = EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.CreateCoreScript(ConfigurationLocation.OTP, this.IsPicModule);

                        // A plain chip burns its OTP inside P6_MODE, which _enableOTPWrite enters
                        // with a reset and _disableOTPWrite leaves with a reset back to CT_MODE. A
                        // module receives the same script as parameter writes into its flash
                        // instead.
                        if (!this.IsPicModule)
                        {
                            this._enableOTPWrite();

                            this.WriteOTP(script2);

                            this._disableOTPWrite();
                        }
                        else
                        {
                            this.WriteParam(script2);
                            if (index == EncoderManager.Instance.DefaultActiveChipIndex)
                            {
                                foreach (var item in EncoderManager.Instance.ActivePicProduct.FLASHConfig.Params)
                                {
                                    this.WritePicProductParam((ushort)item.Index, item.Value);
                                }
                            }
                        }
                        // Core configuration state is refreshed after the write, so later
                        // permission checks in WriteOTPConfig see the core as written.
                        EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.UpdateCoreConfigurations();
                    }
                    else
                    {
                        throw new InvalidConfigurationException("Encoder NVM can not be written since the encoder configuration is not valid.");
                    }
                    break;
            }
        }


        private void _writeLUT(ConfigurationLocation loc, int index)
        {
            if (this.Mode != ModeEnum.CT_MODE)
            {
                this.StartCT();
            }

            this.SetSensor(EncoderManager.Instance.ActiveProduct.Chips[index].ChipNbrInDevice);
            Tuple<ushort, ushort>[] script = null;
            switch (loc)
            {
                case ConfigurationLocation.RAM:
                    // RAM LUT writes need no LUT option, and WriteLUT routes each entry of the
                    // script by its address.
                    script = EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.CreateLUTScript(ConfigurationLocation.RAM, false);
                    this.WriteLUT(script);
                    break;
                case ConfigurationLocation.OTP:
                    // An OTP LUT write needs a LUT option on the RAM configuration; the module
                    // stores that option's code as a flash parameter with the default chip.
                    if (EncoderManager.Instance.ActiveProduct?.Chips[index]?.MemoryMap.ConfigurationRAM?.LUT?.LUTOption != null)
                    {
                        script = EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.CreateLUTScript(ConfigurationLocation.OTP, this.IsPicModule);
                        if (!this.IsPicModule)
                        {
                            _enableOTPWrite();

                            this.WriteLUT(script);

                            _disableOTPWrite();
                        }
                        else
                        {
                            this.WriteLUT(script);
                            if (index == EncoderManager.Instance.DefaultActiveChipIndex)
                            {
                                this.WritePicProductParam(EncoderManager.Instance.ActivePicProduct.FLASHConfig.AddrLUTOption, (ushort)EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.LUT.LUTOption.Code);
                            }

                        }

                        EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.UpdateLUTConfiguration();
                    }
                    else
                    {
                        throw new InvalidConfigurationException("Encoder NVM can not be written since the encoder LUT option is not valid.");
                    }
                    break;
            }
        }
        private void _writeSerialNumber(int index)
        {
            if (this.Mode != ModeEnum.CT_MODE)
            {
                this.StartCT();
            }

            this.SetSensor(EncoderManager.Instance.ActiveProduct.Chips[index].ChipNbrInDevice);

            // The script comes from the memory map's serial number; a module gets three 16-bit
            // flash parameters instead of OTP bytes.
            Tuple<ushort, byte>[] script = EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.CreateSNScript(this.IsPicModule);

            if (!this.IsPicModule)
            {
                _enableOTPWrite();

                this.WriteOTP(script);

                _disableOTPWrite();

                // A plain chip's serial number is read back after burning, and a mismatch throws
                // even when every write reported success.
                if (!this.ReadOTPSerialNumber().Equals(EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN))
                {
                    throw new OTPMemoryWriteFailedException("Write successful, but verification failed. Maybe OTP was not clean before.");
                }
            }
            else
            {
                // Only the default chip writes SN1 to SN3 into module flash; other chips update
                // only their memory map.
                if (index == EncoderManager.Instance.DefaultActiveChipIndex)
                {
                    this.WritePicProductParam(EncoderManager.Instance.ActivePicProduct.FLASHConfig.AddrSN1, EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN.SN1);
                    this.WritePicProductParam(EncoderManager.Instance.ActivePicProduct.FLASHConfig.AddrSN2, EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN.SN2);
                    this.WritePicProductParam(EncoderManager.Instance.ActivePicProduct.FLASHConfig.AddrSN3, EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.ConfigurationOTP.SN.SN3);

                }
            }

            EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.UpdateSNConfiguration();
        }


        private void _enableOTPWrite()
        {
            // ResetSensor records POWER_OFF. From there, P6_MODE sends the P6 command and
            // _initMode, and then 100 ms pass before OTP writes begin.
            this.ResetSensor();
            this.Mode = ModeEnum.P6_MODE;
            System.Threading.Thread.Sleep(100);
        }

        private void _disableOTPWrite()
        {
            // After the reset, CT_MODE from POWER_OFF powers up at VDD and re-enters CT_MODE, so
            // the burnt OTP is loaded before further writes.
            this.ResetSensor();
            this.Mode = ModeEnum.CT_MODE;
        }

        private void _copyDAQConfigFromParamToReg(int index)
        {
            //this should only be done when encoder in DAQ_REQ mode
            List<Tuple<ushort, byte>> daqregscript = new List<Tuple<ushort, byte>>();

            // The copy runs only when bit 7 of RAM entry 3 is clear. In the case it handles, the
            // low two bits of RAM entry 19 equal 1; any other value throws.
            if ((EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[3].RAMData & 0x80) == 0)   //MSB not reset so no FW support
            {
                this.SetSensor(EncoderManager.Instance.ActiveProduct.Chips[index].ChipNbrInDevice);

                if ((EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[19].RAMData & 0x03) == 1)   //V4 interface technology
                {
                    //keep reserved values in this register, only write what is needed
                    byte tempreg = (byte)(((byte)this.Read(87).Value & 0xC0) | ((EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[4].RAMData >> 2) & 0x3F));
                    daqregscript.Add(new Tuple<ushort, byte>(87, tempreg));     //register 87 = 0x561
                    tempreg = (byte)(((byte)this.Read(88).Value & 0xFC) | (EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[4].RAMData & 0x03));
                    daqregscript.Add(new Tuple<ushort, byte>(88, tempreg));     //register 88 = 0x562
                    tempreg = (byte)(((byte)this.Read(89).Value & 0xF0) | (EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[3].RAMData & 0x0F));
                    daqregscript.Add(new Tuple<ushort, byte>(89, tempreg));     //register 89 = 0x563
                    // Register 91 keeps the bits in mask 0xBC, takes bit 6 from bit 7 of entry 2,
                    // and takes bits 0-2 from bits 4-6 of entry 3.
                    tempreg = (byte)(((byte)this.Read(91).Value & 0xBC) | (((EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[2].RAMData & 0x80) >> 1) | ((EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[3].RAMData & 0x70) >> 4)));
                    daqregscript.Add(new Tuple<ushort, byte>(91, tempreg));     //register 91 = 573
                    daqregscript.Add(new Tuple<ushort, byte>(92, EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[7].RAMData));
                    daqregscript.Add(new Tuple<ushort, byte>(93, EncoderManager.Instance.ActiveProduct.Chips[index].MemoryMap.RAMConfigEntries[8].RAMData));
                }
                else //V2 or V3 interface technology
                {
                    throw new AssistException("The V4 second choice copy from RAM to registers is not yet implemented");
                }
                // Registers are written in script order; Write stops at the first failure, and its
                // result is not checked here.
                this.Write(daqregscript.ToArray());
            }
        }

        #endregion

        #region Commands
        /// <summary>
        /// Write value to Parameter (FLASH) in PicProduct flash memmory (reset device to load the new value)
        /// </summary>
        /// <param name="address">Location</param>
        /// <param name="value">Data to be written</param>
        /// <returns></returns>
        public CommandResult WriteParameter(ushort address, byte value)
        {
            // Like most wrappers below, a missing communicator throws
            // AssistNoCommunicatorException instead of returning an error result.
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.WriteParam(address, value);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Read Parameter (FLASH) from PicProduct flash memmory
        /// </summary>
        /// <param name="address">Location</param>
        /// <returns>value of Location</returns>
        public ReadParameterResult ReadParameter(ushort address)
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.ReadParam(address);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Write value to RAM in PicProduct RAM memmory (reset device to clear RAM)
        /// </summary>
        /// <param name="address">Location</param>
        /// <param name="value">Data to be written 12bits in ushort</param>
        /// <returns></returns>
        public CommandResult WriteLUT(ushort address, ushort value)
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.WriteLUT(address, value);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Read RAM from PicProduct RAM memmory
        /// </summary>
        /// <param name="address">Location</param>
        /// <returns>value of Location</returns>
        public ReadParameterResult ReadLUT(ushort address)
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.ReadLUT(address);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Read register in the encoder chip (on reset it is loaded from the OTP)
        /// </summary>
        /// <param name="address">Address of the register</param>
        /// <returns>ReadParameterResult including a byte of data</returns>
        public ReadParameterResult Read(ushort address)
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.Read(address);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Read parameter value (16bits) in the FLASH of the Pic
        /// </summary>
        /// <param name="address">address of the parameter (16bit)</param>
        /// <returns>ReadParameterResult including a ushort of data</returns>
        public ReadParameterResult ReadPicProductParam(ushort address)
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.ReadPicProductParam(address);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Write register value (byte) in the RAM of the encoder chip (reset it resets the register to the value in the OTP)
        /// </summary>
        /// <param name="address">address of the register (0 - 0xFF)</param>
        /// <param name="value">data (byte) to be written</param>
        /// <returns>CommandResult including status and errorcode</returns>
        public CommandResult Write(ushort address, byte value)
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.Write(address, value);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Writes in order and stops at the first non-success result, returning it. Otherwise it
        /// returns the last result, or null for an empty array.
        /// </summary>
        public CommandResult Write(Tuple<ushort, byte>[] data)
        {
            if (this.HasEncoderCommunicator)
            {
                CommandResult res = null;
                foreach (Tuple<ushort, byte> tup in data)
                {
                    res = this.EncoderCommunicator.Write(tup.Item1, tup.Item2);
                    if (res.Status != ResultStatus.Success)
                        return res;

                }

                return res;
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }


        /// <summary>
        /// Writes parameter values to the encoder chip 
        /// </summary>
        /// <param name="data">list of Tuple with first the address (16bit), then the value (byte)</param>
        /// <returns>CommandResult including status and errorcode</returns>
        public CommandResult WriteParam(Tuple<ushort, byte>[] data)
        {
            // Same stop-at-first-failure rule as the register Write, using parameter writes; a
            // null result means the array was empty.
            if (this.HasEncoderCommunicator)
            {
                CommandResult res = null;
                foreach (Tuple<ushort, byte> tup in data)
                {
                    res = this.EncoderCommunicator.WriteParam(tup.Item1, tup.Item2);
                    if (res.Status != ResultStatus.Success)
                        return res;
                }

                return res;
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Writes (12bits) to the LUT in the PIC module (or RAM in the 1C chip)
        /// </summary>
        /// <param name="data">list of Tuple with first the address (16bit), then the value (ushort)</param>
        /// <returns>CommandResult including status and errorcode</returns>
        public CommandResult WriteLUT(Tuple<ushort, ushort>[] data)
        {
            if (this.HasEncoderCommunicator)
            {
                CommandResult res = null;
                foreach (Tuple<ushort, ushort> tup in data)
                {
                    ushort addr = tup.Item1;
                    // Routes each entry by address. Addresses up to 127 are written as register
                    // bytes, 128-511 as 12-bit LUT words and 512 and above as OTP bytes, the byte
                    // routes keeping only the low 8 bits. For example, (300, 0x5A3) goes to
                    // WriteLUT whole, while (600, 0x5A3) writes 0xA3 to OTP.
                    if (addr <= 127)
                        res = this.EncoderCommunicator.Write(tup.Item1, (byte)tup.Item2);
                    else if(addr <= 511 )
                        res = this.EncoderCommunicator.WriteLUT(tup.Item1, tup.Item2);
                    else
                        res = this.EncoderCommunicator.WriteOTP(tup.Item1, (byte)tup.Item2);

                    if (res.Status != ResultStatus.Success)
                        return res;
                }

                return res;
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Sends a value (8bits) to a specific address in the encoder chip, this value will be stored in a the OTP
        /// </summary>
        /// <param name="address"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public CommandResult WriteOTP(ushort address, byte value)
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.WriteOTP(address, value);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Sends a sequence of addresses and bytes to store into the OTP of the encoder chip
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public CommandResult WriteOTP(Tuple<ushort, byte>[] data)
        {
            if (this.HasEncoderCommunicator)
            {
                CommandResult res = null;
                // Writes the OTP bytes in order and stops at the first failure; _writeCoreConfig
                // and _writeSerialNumber call it between _enableOTPWrite and _disableOTPWrite.
                foreach (Tuple<ushort, byte> tup in data)
                {
                    res = this.EncoderCommunicator.WriteOTP(tup.Item1, tup.Item2);
                    if (res.Status != ResultStatus.Success)
                        return res;
                }

                return res;
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// write to a specific address in the PicProduct FLASH (resetting the sensor is needed to activate the setting)
        /// </summary>
        /// <param name="address">Location</param>
        /// <param name="value">Data to be written 16bits in ushort</param>
        /// <returns>CommandResult including status and errorcode</returns>
        public CommandResult WritePicProductParam(ushort address, ushort value)
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.WritePicProductParam(address, value);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Sends command to the encoder chip to give the current output values on the SPI bus
        /// </summary>
        public void SendDAQ()
        {
            if (this.HasEncoderCommunicator)
            {
                // Twin-chip products that are not IT sensors get DAQ on each chip in turn; all
                // others get it only on the default chip.
                if (EncoderManager.Instance.ActiveProduct.Code.Chip2Existant && !EncoderManager.Instance.ActiveProduct.Code.IsITSensor)
                {
                    foreach (Chip chip in EncoderManager.Instance.ActiveProduct.Chips)
                    {
                        this.SetSensor(chip.ChipNbrInDevice);
                        this.EncoderCommunicator.DAQ();
                    }
                }
                else
                {
                    this.SetSensor(EncoderManager.Instance.DefaultActiveChip.ChipNbrInDevice);
                    this.EncoderCommunicator.DAQ();
                }
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }

        }

        /// <summary>
        /// Resets the encoder chip, all values from the OTP are loaded into the chip values.
        /// </summary>
        public void ResetSensor()
        {
            // Goes through the setter so the recorded mode becomes POWER_OFF; this works from
            // every mode, and other methods use it to leave AP_MODE, P6_MODE or QT_MODE.
            this.Mode = ModeEnum.POWER_OFF;
        }

        public void ResetPicProduct()
        {
            if (this.HasEncoderCommunicator)
            {
                // A Warning reply falls back to the plain sensor reset. The recorded Mode is not
                // changed here, unlike ResetSensor.
                if (this.EncoderCommunicator.ResetPicProduct().Status == ResultStatus.Warning)//when no pic module is there, do a normal usb reset
                {
                    this.EncoderCommunicator.ResetSensor();
                }

            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        private CommandResult _resetSensor()
        {
            if (this.HasEncoderCommunicator)
            {
                CommandResult result = new CommandResult();

                // Module boards use the module reset, and the 100 ms wait follows either reset
                // before the setter continues.
                if (this.ConnectedBoB != BobEnum.CONTAINSPIC)   //PCB for PICModule
                {
                    result = this.EncoderCommunicator.ResetSensor();
                }
                else
                {
                    result = this.EncoderCommunicator.ResetPicProduct();
                }

                System.Threading.Thread.Sleep(100);

                return result;
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Reads Application code repository version (1.5.4)
        /// </summary>
        /// <returns></returns>
        public ReadParameterResult GetVersion()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.Version();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        public SupplyResult ReadPower()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.ReadPower();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        public ReadParameterResult SwitchSensor()
        {
            if (this.HasEncoderCommunicator)
            {
                // Steps once to the next sensor, unlike SetSensor, which keeps stepping until a
                // given number is reached.
                return this.EncoderCommunicator.ChangeSensor();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// ChangeSensor moves to the next attached sensor and returns its zero-based index. The
        /// loop keeps stepping until index + 1 equals sensorNbr, at most four times (no more than
        /// four sensors are supported); a sensorNbr it does not reach gives a Failed result.
        /// Example: with 2 encoders, asking for 2 stops once the reply is 1, asking for 3 fails.
        /// Zero or negative numbers return success at once without switching.
        /// </summary>
        public ReadParameterResult SetSensor(int sensorNbr)
        {
            if (this.HasEncoderCommunicator)
            {
                if (sensorNbr > 0)
                {
                    ReadParameterResult result;
                    // Starts at ushort.MaxValue so that, when no switch succeeds, i cannot equal a
                    // target of 1 to 4 and the result ends as Failed.
                    ushort i = ushort.MaxValue;  //throw it out of range
                    int trials = 0;

                    do
                    {
                        result = this.EncoderCommunicator.ChangeSensor();

                        if (result.Status == ResultStatus.Success)
                            i = (ushort)(result.Value + 1);

                    } while (i != (ushort)sensorNbr && ++trials < 4);

                    if (i != (ushort)sensorNbr)
                        result.Status = ResultStatus.Failed;
                    // The value returned is the one-based number reached, or ushort.MaxValue when
                    // no switch succeeded.
                    result.Value = i;
                    return result;
                }
                else
                    return new ReadParameterResult() { Value = (ushort)sensorNbr, Status = ResultStatus.Success };
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        public DeviceChipWaferData ReadConnectedDeviceID()
        {
            // Takes the product's first CommunicationTest, runs it against chip 1 with a new
            // protocol, and returns its device data. First throws when the sequence has no such
            // test.
            CommunicationTest test = EncoderManager.Instance.ActiveProduct.Sequence.Tests.First(x => x is CommunicationTest) as CommunicationTest;

            TestProtocol protocol = new TestProtocol("assist", EncoderManager.Instance.ActiveProduct, null);

            this.SetSensor(1);
            test.Execute(protocol);
            return test.DIDataResult;
        }

        /// <summary>
        /// Manual mode: Get relative ADC count value (up to MSB) on the SPI bus.(only on eval revision)
        /// </summary>
        /// <returns></returns>
        public EncoderPositionResult ReadADC()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.ReadADC();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }
        /// <summary>
        /// Get the relative ADC count values (up to MSB) on the SPI bus (multi chip), normally 2 chips --> position1 + position2
        /// </summary>
        /// <returns>
        /// 3 channels (values are 32bits int)
        /// </returns>
        public MultiEncoderPositionRefResult ReadMultiADC(int nbrOfChips, bool referenceAvailable)
        {
            if (this.HasEncoderCommunicator)
            {
                // Passes the module flag along, so the communicator can read module and plain-chip
                // ADC values differently.
                return this.EncoderCommunicator.MultiReadADC(nbrOfChips, this.IsPicModule, referenceAvailable);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        public CommandResult StartRefCounter()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.StartRefCounter();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        private CommandResult _startCounterRef(int index)
        {
            if (this.HasEncoderCommunicator)
            {
                // Index 0 starts counter 1, and any other index starts counter 2. Callers pass the
                // default chip index.
                if (index == 0)
                {
                    return this.EncoderCommunicator.StartCounter1Ref();
                }
                else
                {
                    return this.EncoderCommunicator.Startcounter2Ref();
                }
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        private CommandResult _startCounter(int index)
        {
            if (this.HasEncoderCommunicator)
            {
                // Same index rule as _startCounterRef: 0 selects counter 1, and anything else
                // selects counter 2.
                if (index == 0)
                {
                    return this.EncoderCommunicator.StartCounter1();
                }
                else
                {
                    return this.EncoderCommunicator.StartCounter2();
                }
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        private CommandResult _startABI(int index)
        {
            if (this.HasEncoderCommunicator)
            {
                // Same index rule; StartRAM calls it only in TRIGGERED mode with a reference
                // available.
                if (index == 0)
                {
                    return this.EncoderCommunicator.StartABI1();
                }
                else
                {
                    return this.EncoderCommunicator.StartABI2();
                }
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        private CommandResult _startSSI(int serialLength)
        {
            if (this.HasEncoderCommunicator)
            {
                // Products with a second chip start SSI on all chips, others only on the first;
                // both pass the reference flag.
                if (EncoderManager.Instance.ActiveProduct.Code.Chip2Existant)
                {
                    return this.EncoderCommunicator.StartSSIAll(serialLength, this.ReferenceAvailable, true);
                }
                else
                {
                    return this.EncoderCommunicator.StartSSI1(serialLength, this.ReferenceAvailable, true);
                }
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        private CommandResult _startPicProductSSI()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.StartPicProductSSI(4,this.ReferenceAvailable, true);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }


        private CommandResult stopCounterRef()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.StopCounterRef();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        private CommandResult stopCounter()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.StopCounter();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Work well with 1C chip from WP8
        /// read 32bits in the first running chip and the reference chip
        ///  
        /// </summary>
        /// <returns></returns>
        public CounterRefResult ReadCounter32Ref()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.ReadCounter32Ref();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Needs to firmware doing some calculation to match datasheet calculation
        /// </summary>
        /// <returns></returns>
        public CounterResult ReadCounter32()
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.ReadCounter32();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Read SSI data for all chip connected (1, 2, 12, or more in the future)
        /// 
        /// </summary>
        /// <returns></returns>
        public MultiEncoderPositionRefResult ReadSSI(bool refEnabled)
        {
            if (this.HasEncoderCommunicator)
            {
                // Same split as _startSSI, so the read must match the chip count that the start
                // used.
                if (EncoderManager.Instance.ActiveProduct.Code.Chip2Existant)
                {
                    return this.EncoderCommunicator.ReadSSIAll(refEnabled);
                }
                else
                {
                    return this.EncoderCommunicator.ReadSSI1(refEnabled);
                }
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        public Quanorix.API.PicProduct.ReadPicProductResult ReadPicProductSSI(bool refEnabled)
        {
            if (this.HasEncoderCommunicator)
            {
                return this.EncoderCommunicator.ReadPicProductSSI(refEnabled);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        public async Task<CommandResult> ReadABI(ushort count)
        {
            if (this.HasEncoderCommunicator)
            {
                return await this.EncoderCommunicator.ReadABI(count);
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Switch state of reset upon Z0 index
        /// </summary>
        /// <param name="enabled">Z0 counter reset OFF</param>
        /// <returns></returns>
        public CommandResult ChangeZ0Count(out bool enabled)
        {
            if (this.HasEncoderCommunicator)
            {
                // Switches the reset-upon-index state on the board and reports the resulting
                // state; ResetUponIndex calls it until the reported state matches.
                return this.EncoderCommunicator.ChangeZ0Count(out enabled);
            }
            else
            {
                // The out parameter must be assigned on every path, including before a throw, so
                // it is set to false first.
                enabled = false;
                throw new AssistNoCommunicatorException();
            }
        }

        /// <summary>
        /// Set encoder electronics in Turbo mode.
        /// </summary>
        /// <returns>CommandResult including status and errorcode</returns>
        public CommandResult TurboMode()
        {
            if (this.HasEncoderCommunicator)
            {
                CommandResult result = this.EncoderCommunicator.TurboMode();

                // IsTurboMode is set only on success and is not cleared here.
                if (result.Status == ResultStatus.Success)
                {
                    this.IsTurboMode = true;
                }

                return result;
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }

        public ElectricalTestResult GetQTPinFreq()
        {
            if (this.HasEncoderCommunicator)
            {
                // Reads the result of the electric test that _QTMode starts through ElectricTest
                // when QT_MODE is entered.
                return this.EncoderCommunicator.MeasureElectricTest();
            }
            else
            {
                throw new AssistNoCommunicatorException();
            }
        }
        #endregion
        #region Encoder Communication

        [Browsable(false)]
        public IEncoderCommmunication EncoderCommunicator
        {
            get
            {
                return this._encoderCommunicator;
            }
            // Unsubscribes from the old communicator before subscribing to the new one, so events
            // from a replaced communicator no longer reach this board. A null value throws at the
            // subscription after the field has already been set.
            set
            {
                if (this._encoderCommunicator != null)
                {
                    this._encoderCommunicator.ConnectionChanged -= this.EncoderCommunicator_ConnectionChanged;
                    this._encoderCommunicator.TriggeredMeasurementPointsReceived -= this.EncoderCommunicator_TriggeredMeasurementPointsReceived;
                }

                this._encoderCommunicator = value;

                this._encoderCommunicator.ConnectionChanged += this.EncoderCommunicator_ConnectionChanged;
                this._encoderCommunicator.TriggeredMeasurementPointsReceived += this.EncoderCommunicator_TriggeredMeasurementPointsReceived;
            }
        }
        private SupplyResult _setVdd(double vdd)
        {
            if (this.HasEncoderCommunicator)
            {
                // A missing communicator throws AssistCommunicationException; after the command,
                // 100 ms pass so the supply can settle before the next step.
                SupplyResult supply = (this.EncoderCommunicator.SetVDDValue(vdd));
                System.Threading.Thread.Sleep(100);
                return supply;
            }
            else
            {
                throw new AssistCommunicationException(ErrorMessage.NO_COMMUNICATOR);
            }
        }

        [Browsable(false)]
        public bool HasEncoderCommunicator
        {
            get
            {
                // Checked by nearly every method before it uses the communicator.
                return this.EncoderCommunicator != null;
            }
        }

        #endregion

        public void SetConfig(ParameterNode node)
        {
        }

        public ParameterNode GetConfig()
        {
            return null;
        }
        #endregion
    }
}
