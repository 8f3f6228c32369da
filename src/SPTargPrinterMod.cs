/*
 * Wraps a locally installed slide-label printer that is reached through a PrintLabel object, which
 * sends and reads raw byte blocks by printer name. Refresh reads a 128-byte status block, retrying
 * a set number of times, and unpacks it into the cached properties that ToString, PreloadSlide and
 * the percent helper read later. The overage settings must be set before Refresh runs, because it
 * subtracts them while unpacking. Every command is an 8-byte block (24 bytes for preload) that
 * starts with 0x1B and ends with the wrapping byte sum of the bytes before it. Refresh and the
 * flash-chip query lock on the instance, but the setup commands do not, and none of the commands
 * updates the cached values until the next Refresh.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
namespace SlideSettings
{
    /// <summary>
    /// Enumeration to hold possible ribbon models
    /// 
    /// Primera warns you not to trust these enum value, but are supplied as the
    /// best possible indicators as to what ribbon is actually currently installed in the printer
    /// </summary>
    public enum RibbonModels
    {
        /// <summary>
        /// Values 1 to 4 and 0xff are the same codes Refresh reads from status byte 59, and any
        /// other byte becomes Invalid. Refresh also uses Mono versus every other value to decide
        /// which overage to subtract.
        /// </summary>
        Invalid = 0,
        Mono = 1,
        TwoColor = 2,
        ThreeColor = 3,
        CMYK = 4,
        Missing = 0xff
    }
    /// <summary>
    /// state of the printer cover
    /// </summary>
    public enum SPCoverFlag
    {
        /// <summary>
        /// Refresh sets Closed for an ASCII 'C' in status byte 76, Open for 'O', and Unknown for
        /// anything else.
        /// </summary>
        Unknown = 0,
        Closed = 1,
        Open = 2
    }
    /// <summary>
    /// state of the print head lifter
    /// </summary>
    public enum SPHeadLifterStatus
    {
        /// <summary>
        /// Set only from status byte 30: 0x81 gives Down, 0x80 gives Up, and any other value gives
        /// Unknown.
        /// </summary>
        Unknown = 0,
        Up = 1,
        Down = 2
    }
    /// <summary>
    /// whether the printer is ready for another slide
    /// </summary>
    public enum SPPrintingStatus
    {
        /// <summary>
        /// Refresh picks PrinterReady only when status byte 79 is zero. Any non-zero byte, not just
        /// 0x80, becomes PrinterBusy.
        /// </summary>
        PrinterReady = 0,
        PrinterBusy = 0x80
    }
    /// <summary>
    /// ribbon panels that can have their own heat setting
    /// </summary>
    public enum SPRibbonTypes
    {
        /// <summary>
        /// SetRibbonHeat maps each named panel to its own setup offset. Unknown sends nothing and
        /// returns false.
        /// </summary>
        Unknown = 0,
        Mono = 1,
        Cyan = 2,
        Magenta = 3,
        Yellow = 4,
        Black = 5
    }
    /// <summary>
    /// setup errors reported by the printer
    /// </summary>
    public enum SPSetupErrorFlag
    {
        /// <summary>
        /// The first four values equal the bit index Refresh tests in status byte 0x23. Bits are
        /// checked from bit 0 upward, so only the lowest set bit is reported, and None means none
        /// of those four bits is set.
        /// </summary>
        TakeUpMotorRunningSlow = 0,
        SupplyMotorRunningSlow = 1,
        TakeupSensorError = 2,
        SupplySensorError = 3,
        None = 99
    }
    /// <summary>
    /// system errors decoded from the printer's error bits
    /// </summary>
    public enum SPSystemErrors
    {
        /// <summary>
        /// Values 0 to 13 equal the bit positions ProcessErrorByte tests in the 16-bit error word,
        /// so bit 0 (0x01) is HeadLifterError and bit 13 (0x2000) is RibbonSupplyContact.
        /// ProcessErrorByte never adds PrinterError or None.
        /// </summary>
        HeadLifterError = 0,
        InvalidRibbon = 1,
        RibbonAdvanceError = 2,
        PaperJamError = 3,
        PaperOut = 4,
        HeadLoadingError = 5,
        RibbonPWMError = 6,
        InvalidCartridge = 7,
        RibbonOut = 8,
        RibbonBreak = 9,
        ModelNumber = 10,
        OutputFull = 11,
        SlideCartridgeContact = 12,
        RibbonSupplyContact = 13,
        PrinterError = 98,
        None = 99
    }
    /// <summary>
    /// overall system state of the printer
    /// </summary>
    public enum SPSystemStatus
    {
        /// <summary>
        /// Refresh derives this from status byte 75: ASCII 'B' is Busy, 'X' is PowerOff, and every
        /// other value, including zero, counts as Idle.
        /// </summary>
        Idle = 0,
        Busy = 1,
        PowerOff = 2
    }
    /// <summary>
    /// possible slide models
    /// </summary>
    public enum SlideModels
    {
        Invalid = 0,
        Valid = 1,
        Missing = 0xff
    }
    /// <summary>
    /// Red overlay slide printer wrapper, this class is responsible for communicating
    /// with the local red overlay slide printer
    /// 
    /// </summary>
    public class SlidePrinter
    {
        public const byte SlideMediaMissing = 0xff;
        public const byte SlideMediaInvalid = 0xfe;
        /// <summary>
        /// Backing value for SlidePercentRemaining. The getter recomputes and overwrites it on
        /// every read, so a value stored through the setter does not survive the next get.
        /// </summary>
        private int _slidePercentRemaining;
        /// <summary>
        /// The transport that moves the bytes. Every command and every read goes through it,
        /// addressed by the name the constructor copies into it.
        /// </summary>
        private PrintLabel _printer;
        /// <summary>
        /// true when we have connected to the printer at least once, Only information
        /// that previously existed is valid if LastStatusValid is true.
        /// </summary>
        private bool LastStatusValid { get; set; }

        /// <summary>
        /// true if we are in preload mode, useful for ignoring sensors that would ordinarily be empty
        /// </summary>
        public bool InPreloadMode { get; private set; }

 
        /// <summary>
        /// Name of the printer on the local system
        /// </summary>
        public string Printer { get; set; }
        /// <summary>
        /// Internal printer state byte
        /// </summary>
        private byte RecordNum { get; set; }
        /// <summary>
        /// Internal model number byte
        /// </summary>
        private byte Model { get; set; }
        /// <summary>
        /// Internal model number byte
        /// </summary>
        private byte OEMModel { get; set; }
        /// <summary>
        /// PGA version number internal printer setting
        /// </summary>
        private byte PGAVersion { get; set; }
        /// <summary>
        /// ASCII string containing firmware version, from actual printer during last successful status refresh
        /// </summary>
        public string FWVersion { get; private set; }
        /// <summary>
        /// ASCII string containing firmware checksum, from actual printer during last successful status refresh
        /// </summary>
        private string FWChksum { get; set; }
        /// <summary>
        /// Internal printer setup error flag
        /// </summary>
        private SPSetupErrorFlag SetupErrorFlag { get; set; }
        /// <summary>
        /// Is the printer currently printing or preparing another slide?
        /// </summary>
        public SPPrintingStatus PrintingStatus { get; private set; }
        /// <summary>
        /// what errors if any does the printer consider current?
        /// </summary>
        public ArrayList SystemError { get; private set; }
        /// <summary>
        /// is the system idle, busy or powered off?
        /// </summary>
        public SPSystemStatus SystemBusy { get; private set; }
        /// <summary>
        /// is the cover of the printer currently open.
        /// </summary>
        public SPCoverFlag CoverFlag { get; private set; }
        /// <summary>
        /// is the head of the printer lifted
        /// </summary>
        private SPHeadLifterStatus HeadLiftStatus { get; set; }
        /// <summary>
        /// what type of media is currently installed in the printer
        /// </summary>
        public byte MediaType { get; private set; }
        /// <summary>
        /// what model of ribbon is currently installed in the printer
        /// </summary>
        public RibbonModels RibbonType { get; private set; }
        /// <summary>
        /// how long is the ribbon remaining?
        /// </summary>
        public UInt16 RibbonRemaining { get; private set; }
        /// <summary>
        /// print speed setting of the printer
        /// </summary>
        private byte PrintSpeed { get; set; }
 
        /// <summary>
        /// serial number of the slide cartridge
        /// </summary>
        private string SlideCartridgeSerial { get; set; }
        /// <summary>
        /// the same for the ribbon
        /// </summary>
        private string RibbonSerial { get; set; }
        /// <summary>
        /// the numbers written on the outside of the printer
        /// </summary>
        public string USBSerial { get; set; }
        /// <summary>
        /// numeric estimate given by the printer for number of slides remaining
        /// </summary>
        public UInt16 SlidesRemaining { get; private set; }
        /// <summary>
        /// estimate of the number of slides left for override
        /// </summary>
        private UInt16 SlidesRemainingWithOverage { get; set; }
        /// <summary>
        /// hex value of the number of slides printed on this printer overall
        /// </summary>
        private UInt32 SlidesPrinted { get; set; }
        /// <summary>
        /// it seems to respond with a byte value indicating what error it's in,
        /// and it's not dependent on the ability of the current refresh call to decode
        /// specific errors, so cache it
        /// </summary>
        public UInt16 ErrorBytes { get; private set; }
        /// <summary>
        /// physically does he tell us the hole punch is full?
        /// </summary>
        public bool SlideOutputFull { get; set; }
        /// <summary>
        /// is there a cartridge in the printer or has he been pulled out since last refresh?
        /// </summary>
        public bool CartridgeHasBeenRemoved { get; private set; }
        /// <summary>
        /// sensor value relative to the low/high specs
        /// </summary>
        private byte MediaSensorValue { get; set; }
        /// <summary>
        /// overall media sensor low value
        /// </summary>
        public byte MediaSensorLow { get; set; }
        /// <summary>
        /// overall media sensor high value
        /// </summary>
        public byte MediaSensorHigh { get; set; }
        /// <summary>
        /// sensor value relative to the low/high specs
        /// </summary>
        private byte HeadLiftSensorValue { get; set; }
        /// <summary>
        /// overall head liftersensor low value
        /// </summary>
        public byte HeadLiftSensorLow { get; set; }
        /// <summary>
        /// overall head lifter sensor high value
        /// </summary>
        private byte HeadLiftSensorHigh { get; set; }
        /// <summary>
        /// sensor value relative to the low/high specs
        /// </summary>
        private byte RibbonSupplySensorValue { get; set; }
        /// <summary>
        /// overall ribbon supply sensor low value
        /// </summary>
        private byte RibbonSupplySensorLow { get; set; }
        /// <summary>
        /// overall ribbon supply sensor high value
        /// </summary>
        private byte RibbonSupplySensorHigh { get; set; }
        /// <summary>
        /// sensor value relative to the low/high specs
        /// </summary>
        private byte RibbonTakeupSensorValue { get; set; }
        /// <summary>
        /// overall ribbon takeup sensor low value
        /// </summary>
        private byte RibbonTakeupSensorLow { get; set; }
        /// <summary>
        /// overall ribbon takeup sensor high value
        /// </summary>
        private byte RibbonTakeupSensorHigh { get; set; }
        /// <summary>
        /// sensor value relative to the low/high specs
        /// </summary>
        private byte RibbonColorSensorValue { get; set; }
        /// <summary>
        /// overall ribbon color sensor low value
        /// </summary>
        public byte RibbonColorSensorLow { get; set; }
        /// <summary>
        /// overall ribbon color sensor high value
        /// </summary>
        public byte RibbonColorSensorHigh { get; set; }
        /// <summary>
        /// the printhead thermistor value
        /// </summary>
        private byte PrintHeadThermSensorValue { get; set; }
        /// <summary>
        /// overall print head thermal sensor low value
        /// </summary>
        private byte PrintHeadThermSensorLow { get; set; }
        /// <summary>
        /// overall print head thermal sensor high value
        /// </summary>
        private byte PrintHeadThermSensorHigh { get; set; }
        /// <summary>
        /// the print head voltage at the time of the refresh
        /// </summary>
        private byte PrintHeadVoltageValue { get; set; }
        /// <summary>
        /// print head voltage low value
        /// </summary>
        private byte PrintHeadVoltageLow { get; set; }
        /// <summary>
        /// print head voltage high value
        /// </summary>
        private byte PrintHeadVoltageHigh { get; set; }
        /// <summary>
        /// the white level calibration value used to calibrate the red led
        /// </summary>
        private byte RibbonRedLEDCal { get; set; }
        /// <summary>
        /// the white level calibration value used to calibrate the blue led
        /// </summary>
        private byte RibbonBlueLEDCal { get; set; }
        /// <summary>
        /// the white level calibration value used to calibrate the encoder led
        /// </summary>
        public byte RibbonEncoderLEDCal { get; set; }
        /// <summary>
        /// the percent of max allocated to the takeup led
        /// </summary>
        private byte TakeupSensorLED { get; set; }
        /// <summary>
        /// the percentage of max allocated to the supply led
        /// </summary>
        private byte SupplySensorLED { get; set; }
        /// <summary>
        /// an internal historical value of the total number of seconds heated since factory time
        /// this seems to have a maximum of 3 bytes which we will model as a 24 bit number.
        /// </summary>
        public byte HistoryBurnTime1 { get; set; }
        /// <summary>
        /// 2nd historical byte of the 3
        /// </summary>
        public byte HistoryBurnTime2 { get; set; }
        /// <summary>
        /// 3rd historical byte of the 3
        /// </summary>
        public byte HistoryBurnTime3 { get; set; }
        /// <summary>
        /// what percent pwm is the supply currently using
        /// </summary>
        private byte SupplyPWMValue { get; set; }
        /// <summary>
        /// what percent pwm is takeup currently using
        /// </summary>
        private byte TakeupPWMValue { get; set; }
        /// <summary>
        /// what percent pwm is color currently using
        /// </summary>
        public byte ColorPWMValue { get; set; }
        /// <summary>
        /// the internal printhead resistance value used to print faster or longer
        /// </summary>
        public UInt16 HeadResistance { get; private set; }
        /// <summary>
        /// adjustment value for the supply hub motor
        /// </summary>
        private byte SupplyAdjust { get; set; }
        /// <summary>
        /// adjustment value for the takeup hub motor
        /// </summary>
        private byte TakeupAdjust { get; set; }
        /// <summary>
        /// the internal value of the mono ribbon's type, used to adjust 
        /// </summary>
        private byte SlideTypeMonoAdjust { get; set; }
        /// <summary>
        /// The internal value of the color ribbon's type, used to adjust printhead time
        /// </summary>
        private byte SlideTypeColorAdjust { get; set; }
        /// <summary>
        /// the yellow ribbons red led calibration value when detected
        /// </summary>
        private byte YelRibbonValue { get; set; }
        /// <summary>
        /// the yellow ribbon's red led pwm setting when detected
        /// </summary>
        private byte YelRibbonPWM { get; set; }
        /// <summary>
        /// the mono ribbon's red led calibration value when detected
        /// </summary>
        private byte BlueRibbonValue { get; set; }
        /// <summary>
        /// the mono ribbon's red led pwm setting when detected
        /// </summary>
        private byte BlueRibbonPWM { get; set; }
        /// <summary>
        /// the most recently detected mono ribbon's last burn time adjust value
        /// </summary>
        private byte RibbonBurnAdjustMono { get; set; }
        /// <summary>
        /// the most recently detected yellow ribbon's last burn time adjust value
        /// </summary>
        private byte RibbonBurnAdjustY { get; set; }
        /// <summary>
        /// the most recently detected magenta ribbon's last burn time adjust value
        /// </summary>
        private byte RibbonBurnAdjustM { get; set; }
        /// <summary>
        /// the most recently detected cyan ribbon's last burn time adjust value
        /// </summary>
        private byte RibbonBurnAdjustC { get; set; }
        /// <summary>
        /// the most recently detected black ribbon's last burn time adjust value
        /// </summary>
        private byte RibbonBurnAdjustK { get; set; }
        /// <summary>
        /// what is the printer's recorded aXis orientation relative to the end of the media
        /// </summary>
        public byte TOFOffset { get; private set; }
        /// <summary>
        /// what is the printer's recorded edge orientation relative to the left/right edge of the media
        /// </summary>
        public byte HorzOffset { get; private set; }
        /// <summary>
        /// What is the printer's total heat setting to use for color transfer
        /// </summary>
        public byte OverallColorPrintHeat { get; private set; }
        /// <summary>
        /// What is the printer's total heat setting to use for mono transfer
        /// </summary>
        public byte OverallBlackPrintHeat { get; private set; }

        /// <summary>
        /// Constructor, created by the Slideworks V2 engine on startup
        /// </summary>
        /// <param name="printerName">Name of printer to create object for</param>
        public SlidePrinter(string printerName)
        {
            // Starts disconnected, so ToString reports NOT CONNECTED until a Refresh succeeds. The
            // firmware fields hold '?' until a status block is read.
            LastStatusValid = false;
            FWVersion = "?";
            FWChksum = "?";
            Printer = printerName;
            // The printer name is copied into the transport once, here. Later assignments to
            // Printer change only that property, not the name _printer sends to.
            _printer = new PrintLabel();
            _printer.Printer = Printer;
            // Created empty so callers and ToString can read Count before any Refresh.
            // ProcessErrorByte clears and refills this same list.
            SystemError = new ArrayList();
        }
        /// <summary>
        /// Utility function to determine slides remaining in terms of percentage for userinterface use
        /// </summary>
        public int SlidePercentRemaining
        {
            get
            {
                // Treats 100 as the scale: SlidesRemaining, already reduced by SlideCarrierOverage
                // in Refresh, is divided by 100, multiplied by 100 as doubles and truncated to
                // int. The figure comes from the last Refresh, and no printer I/O happens here.
                _slidePercentRemaining = (int)(SlidesRemaining / 100.0 * 100.0);
                return _slidePercentRemaining;
            }
            set
            {
                _slidePercentRemaining = value;
            }
        }
      
        /// <summary>
        /// set by the system configuration to reduce the numeric estimate of how many
        /// mono ribbon panels are left
        /// </summary>
        public int BlackRibbonOverage { private get; set; }
        /// <summary>
        /// set by the system configuration to reduce the numeric estimate of how many
        /// color ribbon panels are left
        /// </summary>
        public int ColorRibbonOverage { private get; set; }
        /// <summary>
        /// set by the system configuration to reduce the numeric estimate of how many slides are left
        /// </summary>
        public int SlideCarrierOverage { private get; set; }
 
        /// <summary>
        /// Internal method to convert flash chip information bytes to readable data
        /// </summary>
        private bool GetFlashChipInfo(bool ribbon, ref String manf, ref String description, ref String lotNumber)
        {
            // Locks the same instance that Refresh locks, so a status read cannot interleave with
            // this request and its 270-byte reply on the shared transport.
            lock (this)
            {
                // Only the ribbon query sends a request. With ribbon false, the method goes
                // straight to reading whatever reply is waiting.
                if (ribbon)
                {
                    try
                    {
                        // The request block is 0x1B, 0x04, 0x12, 0x41 followed by zeros, plus a
                        // checksum that wraps at 256. Here 0x1B+0x04+0x12+0x41 = 0x72, which goes
                        // into byte 7.
                        byte[] Data = new byte[8];
                        Data[0] = 0x1B;
                        Data[1] = 0x04;
                        Data[2] = 0x12;
                        Data[3] = 0x41;
                        Data[4] = 0x00;
                        Data[5] = 0x00;
                        Data[6] = 0x00;
                        byte chksum = 0x00;
                        for (int idx = 0; idx < Data.Length - 1; idx++)
                            chksum += Data[idx];
                        Data[7] = chksum;
                        IntPtr pnts = Marshal.AllocCoTaskMem(8);
                        try
                        {
                            Marshal.Copy(Data, 0, pnts, 8);
                            // A null transport skips the send without failing. The read below is
                            // skipped too, so the method then returns true with the ref strings
                            // unchanged.
                            if (_printer != null)
                            {
                                _printer.SendBytesToPrinter(_printer.Printer, pnts, 8);
                            }
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(pnts);
                        }
                    }
                    catch (Exception)
                    {
                        // A send failure returns false before any read, leaving the ref strings as
                        // the caller set them.
                        return false;
                    }
                }
                try
                {
                    byte[] respBuf = new byte[270];
                    int respBytes = 0;
                    // Waits half a second before reading. Together with the lock, this makes every
                    // call, including each ToString, block for at least 500 ms.
                    Thread.Sleep(500);
                    bool bRead = false;
                    if (_printer != null)
                        bRead = _printer.ReadBytesFromPrinter(_printer.Printer, respBuf, 270, ref respBytes, "PRIMERA");
                    // Only a complete 270-byte reply is parsed. A failed or short read leaves
                    // every ref string untouched and still returns true.
                    if (bRead && respBytes == 270)
                    {
                        // Bytes 84 to 117 hold the description text. TrimEnd drops trailing
                        // whitespace but not NUL bytes, which is why ToString later trims '\0'
                        // itself.
                        String descText = System.Text.Encoding.ASCII.GetString(respBuf, 84, 34).TrimEnd();
                        // The number of semicolon-separated fields selects the layout. Two fields
                        // give only a description, and three give the description plus the lot
                        // number from the third field, with the middle field ignored.
                        String[] descFields = descText.Split(new char[] { ';' });
                        if (descFields.Length == 2)
                        {
                            description = descFields[0];
                        }
                        else if (descFields.Length == 3)
                        {
                            description = descFields[0];
                            lotNumber = descFields[2];
                        }
                        else
                        {
                            // Without a two- or three-field semicolon split, a final
                            // space-separated word of exactly two characters is cut off: "ABC 12"
                            // becomes "ABC ", keeping the space before it.
                            string[] descWords = descText.Split(new char[] { ' ' });
                            if (descWords.Length > 0 && descWords[descWords.Length - 1].Length == 2)
                            {
                                description = descText.Remove(descText.Length - 2);
                            }
                            else
                                description = descText;
                        }
                        // Bytes 118 to 151 hold the manufacturer text, trimmed the same way as the
                        // description.
                        manf = System.Text.Encoding.ASCII.GetString(respBuf, 118, 34).TrimEnd();
                    }
                }
                catch (Exception)
                {
                    // Any exception during the wait, the read or the parsing returns false. Ref
                    // strings assigned before the exception keep their new values.
                    return false;
                }
            }
            // Reached on success and also when nothing was read, so true means only that no
            // exception occurred.
            return true;
        }
        /// <summary>
        /// set USB serial number, last digit which appears on the outside of the unit, and is printed on the unit
        /// </summary>
        public bool SetUSBSerial(byte bSerial)
        {
            // Only a single digit from 0 to 9 is accepted. Anything larger returns false without
            // sending.
            if (bSerial <= 9)
            {
                try
                {
                    // The payload is three ASCII digits: two '0' characters (0x30) followed by '0'
                    // plus the digit. For 3 the bytes are 0x1B,0x04,0x0C,0x30,0x30,0x33,0x00, and
                    // the checksum is their sum, 0xBE.
                    byte[] Data = new byte[8];
                    Data[0] = 0x1B;
                    Data[1] = 0x04;
                    Data[2] = 0x0C;
                    Data[3] = 0x30;
                    Data[4] = 0x30;
                    Data[5] = (byte)(0x30 + bSerial);
                    Data[6] = 0x00;
                    byte chksum = 0x00;
                    for (int idx = 0; idx < Data.Length - 1; idx++)
                        chksum += Data[idx];
                    Data[7] = chksum;
                    // The block is copied to unmanaged memory because the transport's send takes a
                    // pointer and a length, not a managed array.
                    IntPtr pnts = Marshal.AllocCoTaskMem(8);
                    try
                    {
                        Marshal.Copy(Data, 0, pnts, 8);
                        // Returns the transport's own success flag. No Refresh follows, so USBSerial
                        // keeps its old value until the next status read.
                        return _printer.SendBytesToPrinter(_printer.Printer, pnts, 8);
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(pnts);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /* most recent status check on printer */
        public override string ToString()
        {
            /*
            * use what we last know to print a human readable string about what we currently know
            * about the printer currently installed on the system.
            */
            char[] nulChars = new char[] { '\0' };
            // Built from the cached Refresh values, except the ribbon serial lines, which query
            // the printer live through GetFlashChipInfo.
            string resp = "";
            resp += "----  Slide Printer ----\r\n";
            // After a failed Refresh, LastStatusValid is false and only the heading and NOT
            // CONNECTED are returned, even though the properties still hold older values.
            if (!LastStatusValid)
                resp += "    NOT CONNECTED\r\n";
            else
            {
                resp += "    FW Ver: " + FWVersion + "(" + FWChksum + ")\r\n";
                resp += "    Status: " + SystemBusy.ToString() + "\r\n";
                // Prints each decoded error on its own line. The list holds boxed SPSystemErrors,
                // and each one prints as its enum name.
                if (SystemError.Count > 0)
                {
                    foreach (var x in SystemError)
                        resp += "    Error: " + x + "\r\n";
                }
                else
                    resp += "    Error: None\r\n";
                // MediaType is a raw byte, so this prints its number, not a name.
                resp += "    Media Type: " + MediaType.ToString() + "\r\n";
                resp += "    Ribbon Type: " + RibbonType.ToString() + "\r\n";
                /* the 200 is a workaround, some mono ribbons state they have 200 more panels then we assume they really have */
                Int32 ribbonPanelsRemaining = RibbonRemaining;
                // Mono panels are shown 200 lower, on top of the BlackRibbonOverage already
                // subtracted in Refresh, with a floor at zero: 350 prints 150, and 150 prints 0.
                // Other ribbon types print RibbonRemaining unchanged.
                if (RibbonType == RibbonModels.Mono)
                {
                    if (RibbonRemaining <= 200)
                        ribbonPanelsRemaining = 0;
                    else ribbonPanelsRemaining -= 200;
                }
                resp += "    Ribbon Panels Remaining: " + ribbonPanelsRemaining.ToString() + "\r\n";
                // SlidesRemaining here has already been reduced by SlideCarrierOverage.
                resp += "    Slides Remaining: " + SlidesRemaining.ToString() + "\r\n";
                resp += "    Slides Printed: " + SlidesPrinted.ToString() + "\r\n";
                resp += "    Cover: " + CoverFlag.ToString() + "\r\n";
                try
                {
                    // SlideCartridgeSerial is 16 hex digits that Refresh builds from 8 status
                    // bytes.
                    resp += "    Cartridge Serial: " + SlideCartridgeSerial + "\r\n";
                }
                catch
                {
                    resp += "    Cartridge Serial: ??\r\n";
                }
                // These '?' starting values are what prints when the query reads nothing, because
                // GetFlashChipInfo leaves its ref strings untouched in that case.
                String manf = "?", descr = "?", lotnum = "?";
                if (GetFlashChipInfo(true, ref manf, ref descr, ref lotnum))
                {
                    // Trims the NUL characters that the fixed-width ASCII fields can carry, since
                    // TrimEnd in GetFlashChipInfo does not remove them.
                    resp += "    Ribbon Serial: " + manf.Trim(nulChars) + "  " + descr.Trim(nulChars) + "\r\n";
                    resp += "    Ribbon Lot Number: " + lotnum.Trim(nulChars) + "\r\n";
                }
                else
                {
                    // On failure, manf is still '?' unless it was assigned before an exception.
                    resp += "    Ribbon Serial: " + manf.Trim(nulChars) + "  ??\r\n";
                    resp += "    Ribbon Lot Number:   ??\r\n";
                }
            }
            return resp;
        }
        /// <summary>
        /// Utility function to convert the printer level error bits to a human readable enum format
        /// </summary>
        private void ProcessErrorByte(UInt16 bError)
        {
            // Cleared first so the list holds only the bits of this word, never errors left from
            // an earlier refresh.
            SystemError.Clear();
            // Each set bit adds one error, in bit order, so several can be present at once: 0x0110
            // adds PaperOut (0x10) and RibbonOut (0x100). Bits 14 and 15 are ignored.
            if ((bError & 0x01) > 0)
                SystemError.Add(SPSystemErrors.HeadLifterError);
            if ((bError & 0x02) > 0)
                SystemError.Add(SPSystemErrors.InvalidRibbon);
            if ((bError & 0x04) > 0)
                SystemError.Add(SPSystemErrors.RibbonAdvanceError);
            if ((bError & 0x08) > 0)
                SystemError.Add(SPSystemErrors.PaperJamError);
            if ((bError & 0x10) > 0)
                SystemError.Add(SPSystemErrors.PaperOut);
            if ((bError & 0x20) > 0)
                SystemError.Add(SPSystemErrors.HeadLoadingError);
            if ((bError & 0x40) > 0)
                SystemError.Add(SPSystemErrors.RibbonPWMError);
            if ((bError & 0x80) > 0)
                SystemError.Add(SPSystemErrors.InvalidCartridge);
            if ((bError & 0x100) > 0)
                SystemError.Add(SPSystemErrors.RibbonOut);
            if ((bError & 0x200) > 0)
                SystemError.Add(SPSystemErrors.RibbonBreak);
            if ((bError & 0x400) > 0)
                SystemError.Add(SPSystemErrors.ModelNumber);
            if ((bError & 0x800) > 0)
                SystemError.Add(SPSystemErrors.OutputFull);
            if ((bError & 0x1000) > 0)
                SystemError.Add(SPSystemErrors.SlideCartridgeContact);
            if ((bError & 0x2000) > 0)
                SystemError.Add(SPSystemErrors.RibbonSupplyContact);
        }
        /// <summary>
        /// turns on preload mode on the printer for the currently installed ribbon
        /// </summary>
        public bool PreloadSlide()
        {
            // Starts true and is turned false by a failed refresh, an unsupported ribbon, a failed
            // send or an exception.
            bool isGood = true;
            // Reads fresh ribbon type and heat values first. Refresh(2, 30) makes up to three
            // reads, 30 ms apart.
            if (Refresh(2, 30))
            {
                try
                {
                    // The 24-byte block is zero-filled, so the unused bytes 10 to 22 go out as
                    // zeros.
                    byte[] Data = new byte[24];
                    for (int idx = 0; idx < Data.Length; idx++)
                        Data[idx] = 0;
                    Data[0] = 0x1B;
                    Data[1] = 0x51;
                    Data[2] = 0x16;
                    Data[3] = 0x01;
                    // Only Mono (panel code 1 with the black heat) and CMYK (code 4 with the color
                    // heat) are supported. Any other ribbon, including Missing, sends nothing and
                    // returns false.
                    if (RibbonType == RibbonModels.Mono)
                    {
                        Data[4] = 0x01;
                        Data[5] = OverallBlackPrintHeat;
                    }
                    else if (RibbonType == RibbonModels.CMYK)
                    {
                        Data[4] = 0x04;
                        Data[5] = OverallColorPrintHeat;
                    }
                    else isGood = false;
                    if (isGood)
                    {
                        Data[6] = 0x00;
                        // Today's month, day and year fill bytes 7 to 9. Convert.ToByte parses the
                        // two-digit year text, so that byte is always from 0 to 99.
                        Data[7] = (byte)DateTime.Now.Month;
                        Data[8] = (byte)DateTime.Now.Day;
                        Data[9] = Convert.ToByte(DateTime.Now.ToString("yy"));
                        byte chksum = 0x00;
                        // The checksum covers bytes 0 to 22 and goes in the last byte, 0x17 (23),
                        // using the same wrapping sum as the 8-byte commands.
                        for (int idx = 0; idx < Data.Length - 1; idx++)
                            chksum += Data[idx];
                        Data[0x17] = chksum;
                        IntPtr pnts = Marshal.AllocCoTaskMem(24);
                        try
                        {
                            Marshal.Copy(Data, 0, pnts, 24);
                            // The send result decides the return value. InPreloadMode reflects the
                            // printer's state only after a later Refresh reads status byte 57.
                            isGood = _printer.SendBytesToPrinter(_printer.Printer, pnts, 24);
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(pnts);
                        }
                    }
                }
                catch (Exception)
                {
                    isGood = false;
                }
            }
            else isGood = false;
            return isGood;
        }
        /// <summary>
        /// refresh status with retry parameters
        /// </summary>
        /// <param name="nRetries">number of retries before declaring refresh unsuccessful</param>
        /// <param name="timeBtwRetries">time between each check and checkpoint evaluation</param>
        public bool Refresh(uint nRetries, int timeBtwRetries)
        {
            // The lock is held for the whole retry loop, including the sleeps, so a
            // GetFlashChipInfo call waits until this refresh finishes or gives up.
            lock (this)
            {
                /* reads the status block, retrying until valid information is received
                 * or the retries are used up
                 */
                while (true)
                {
                    try
                    {
                        byte[] respBuf = new byte[128];
                        int respBytes = 0;
                        // A reply is accepted only if the read succeeds, exactly 128 bytes arrive
                        // and the first byte is 0x1B. Anything else counts as a failed attempt.
                        if ((_printer.ReadBytesFromPrinter(_printer.Printer, respBuf, 128, ref respBytes, "PRIMERA")) && (respBuf[0] == 0x1B) && (respBytes == 128))
                        {
                            LastStatusValid = true;
                            RecordNum = respBuf[5]; /* "Slide Maniac" ID */
                            Model = respBuf[6]; /* Slide Printer model # */
                            PGAVersion = respBuf[7]; /* PGA Version */
                            // FWVersion keeps all 16 bytes, including any trailing NUL bytes or
                            // spaces, and nothing trims it.
                            FWVersion = System.Text.Encoding.ASCII.GetString(respBuf, 8, 16); /* Firmware Version */
                            FWChksum = System.Text.Encoding.ASCII.GetString(respBuf, 24, 4); /* Firmware Checksum */
                            OEMModel = respBuf[32]; /* OEM Model number */
                            // The error word is little-endian, with byte 28 low and byte 29 high:
                            // 0x10 and 0x01 give 0x0110, which ProcessErrorByte turns into
                            // PaperOut and RibbonOut.
                            ErrorBytes = (UInt16)(respBuf[29] << 8 | respBuf[28]); /* two bytes of error data that processErrorBytes knows how to deal with */
                            ProcessErrorByte(ErrorBytes);
                            if (respBuf[75] == 'B')
                                SystemBusy = SPSystemStatus.Busy;
                            else if (respBuf[75] == 'X')
                                SystemBusy = SPSystemStatus.PowerOff;
                            else SystemBusy = SPSystemStatus.Idle;
                            if (respBuf[79] == 0x00)
                                PrintingStatus = SPPrintingStatus.PrinterReady;
                            else PrintingStatus = SPPrintingStatus.PrinterBusy;
                            if (respBuf[76] == 'C')
                                CoverFlag = SPCoverFlag.Closed;
                            else if (respBuf[76] == 'O')
                                CoverFlag = SPCoverFlag.Open;
                            else CoverFlag = SPCoverFlag.Unknown;
                            if (respBuf[30] == 0x81)
                                HeadLiftStatus = SPHeadLifterStatus.Down;
                            else if (respBuf[30] == 0x80)
                                HeadLiftStatus = SPHeadLifterStatus.Up;
                            else HeadLiftStatus = SPHeadLifterStatus.Unknown;
                            // MediaType keeps the raw byte. The SlideMediaMissing (0xff) and
                            // SlideMediaInvalid (0xfe) constants are values it can be compared
                            // with.
                            MediaType = respBuf[58];
                            if (respBuf[59] == 0x01)
                                RibbonType = RibbonModels.Mono;
                            else if (respBuf[59] == 0x02)
                                RibbonType = RibbonModels.TwoColor;
                            else if (respBuf[59] == 0x03)
                                RibbonType = RibbonModels.ThreeColor;
                            else if (respBuf[59] == 0x04)
                                RibbonType = RibbonModels.CMYK;
                            else if (respBuf[59] == 0xFF)
                                RibbonType = RibbonModels.Missing;
                            else
                                RibbonType = RibbonModels.Invalid;
                            // Only exactly 0x80 in byte 33 means full. Any other value clears
                            // SlideOutputFull, overwriting whatever a caller set.
                            if (respBuf[33] == 0x80)
                                SlideOutputFull = true;
                            else SlideOutputFull = false;
                            PrintSpeed = respBuf[60];
                            // Both serials are reset first, and each of their 8 bytes is appended
                            // as two uppercase hex digits, giving 16-character strings.
                            SlideCartridgeSerial = "";
                            RibbonSerial = "";
                            for (int idx = 0; idx < 8; idx++)
                                SlideCartridgeSerial += respBuf[61 + idx].ToString("X2");
                            for (int idx = 0; idx < 8; idx++)
                                RibbonSerial += respBuf[100 + idx].ToString("X2");
                            // Reads three ASCII characters from bytes 80 to 82, overwriting any
                            // value a caller assigned to USBSerial.
                            USBSerial = System.Text.Encoding.ASCII.GetString(respBuf, 80, 3);
                            // Counts are big-endian, unlike the error word: bytes 0x01, 0x2C give
                            // 300. With SlideCarrierOverage at 20 that becomes 280, and an overage
                            // of 300 or more gives 0, so the unsigned value never wraps below
                            // zero.
                            SlidesRemaining = (UInt16)((respBuf[70]) | (respBuf[69] << 8));
                            // Keeps the printer's raw count from before the overage is subtracted.
                            SlidesRemainingWithOverage = SlidesRemaining;
                            if (SlideCarrierOverage < SlidesRemaining)
                                SlidesRemaining -= (UInt16)SlideCarrierOverage;
                            else
                                SlidesRemaining = 0;
                            RibbonRemaining = (UInt16)((respBuf[109]) | (respBuf[108] << 8));

                            // Mono ribbons subtract BlackRibbonOverage. Every other type,
                            // including Missing and Invalid, subtracts ColorRibbonOverage, with
                            // the same floor at zero.
                            if (RibbonType == RibbonModels.Mono)
                            {
                                if (BlackRibbonOverage < RibbonRemaining)
                                    RibbonRemaining -= (UInt16)BlackRibbonOverage;
                                else
                                    RibbonRemaining = 0;
                            }
                            else
                            {
                                if (ColorRibbonOverage < RibbonRemaining)
                                    RibbonRemaining -= (UInt16)ColorRibbonOverage;
                                else
                                    RibbonRemaining = 0;
                            }

                            // Four bytes, most significant first at byte 71: 0x00,0x00,0x01,0x00
                            // give 256.
                            SlidesPrinted = (uint)(respBuf[74] | (respBuf[73] << 8) | (respBuf[72] << 16) | (respBuf[71] << 24));
                            MediaSensorValue = respBuf[31];
                            HeadLiftSensorValue = respBuf[34];

                            // Only one setup error is kept. Bits are tested from 0x01 up to 0x08
                            // and the first one set wins, so 0x06 reports SupplyMotorRunningSlow.
                            if ((respBuf[0x23] & 0x01) != 0)
                                SetupErrorFlag = SPSetupErrorFlag.TakeUpMotorRunningSlow;
                            else
                                if ((respBuf[0x23] & 0x02) != 0)
                                SetupErrorFlag = SPSetupErrorFlag.SupplyMotorRunningSlow;
                            else
                                    if ((respBuf[0x23] & 0x04) != 0)
                                SetupErrorFlag = SPSetupErrorFlag.TakeupSensorError;
                            else
                                        if ((respBuf[0x23] & 0x08) != 0)
                                SetupErrorFlag = SPSetupErrorFlag.SupplySensorError;
                            else SetupErrorFlag = SPSetupErrorFlag.None;

                            // Sensor readings, limits, LED and PWM bytes below are copied byte for
                            // byte, with no scaling.
                            HeadLiftSensorHigh = respBuf[35];
                            RibbonSupplySensorValue = respBuf[37];
                            RibbonSupplySensorLow = respBuf[38];
                            RibbonSupplySensorHigh = respBuf[39];
                            RibbonTakeupSensorValue = respBuf[40];
                            RibbonTakeupSensorLow = respBuf[41];
                            RibbonTakeupSensorHigh = respBuf[42];
                            RibbonColorSensorValue = respBuf[43];
                            TakeupSensorLED = respBuf[44];
                            SupplySensorLED = respBuf[45];
                            PrintHeadThermSensorValue = respBuf[46];
                            PrintHeadThermSensorLow = respBuf[47];
                            PrintHeadThermSensorHigh = respBuf[48];
                            PrintHeadVoltageValue = respBuf[49];
                            PrintHeadVoltageLow = respBuf[50];
                            PrintHeadVoltageHigh = respBuf[51];
                            RibbonRedLEDCal = respBuf[52];
                            RibbonBlueLEDCal = respBuf[53];
                            // Only the exact value 1 sets InPreloadMode, and any other byte clears
                            // it.
                            if (respBuf[57] == 1) InPreloadMode = true;
                            else InPreloadMode = false;
                            SupplyPWMValue = respBuf[77];
                            TakeupPWMValue = respBuf[78];
                            // Head resistance is big-endian, with byte 83 high and byte 84 low,
                            // the same order SetHeadResistance sends it in.
                            HeadResistance = (UInt16)(respBuf[84] | (respBuf[83] << 8));
                            SupplyAdjust = respBuf[85];
                            TakeupAdjust = respBuf[86];
                            YelRibbonValue = respBuf[87];
                            YelRibbonPWM = respBuf[88];
                            BlueRibbonValue = respBuf[89];
                            BlueRibbonPWM = respBuf[90];
                            RibbonBurnAdjustMono = respBuf[91];
                            RibbonBurnAdjustY = respBuf[92];
                            RibbonBurnAdjustM = respBuf[93];
                            RibbonBurnAdjustC = respBuf[94];
                            RibbonBurnAdjustK = respBuf[95];
                            TOFOffset = respBuf[96];
                            HorzOffset = respBuf[97];
                            OverallBlackPrintHeat = respBuf[98];
                            OverallColorPrintHeat = respBuf[99];
                            // Any non-zero byte counts as removed.
                            if (respBuf[110] == 0x00) CartridgeHasBeenRemoved = false;
                            else CartridgeHasBeenRemoved = true;
                            // Leaves the loop on the first valid block, so a reply received on a
                            // retry is treated the same as one from the first try.
                            break;
                        }
                    }
                    catch (Exception)
                    { }
                    // nRetries is unsigned, so this test is true only when it is already 0.
                    // Because of the post-decrement, the loop makes nRetries+1 reads: with 2, the
                    // reads fail with 2 and then 1 retries left, and the third failure, at 0, ends
                    // the loop.
                    if (nRetries-- <= 0)
                    {
                        // Marks the cache as invalid for ToString, although the properties keep
                        // their values from the last good block.
                        LastStatusValid = false;
                        return false;
                    }
                    // Sleeps only between attempts, never after the final failure. The delay is in
                    // milliseconds.
                    Thread.Sleep(timeBtwRetries);
                }//while (true)
                return true;
            }//lock
        }//Refresh(uint, int)

        /// <summary>
        /// These setters go through SendSystemSetupCmd with one data byte. The second argument is
        /// the setting offset: speed 0, vertical offset 10, horizontal offset 11, black heat 12,
        /// color heat 13, preload mode 19. None of them updates the cached properties.
        /// </summary>
        public bool SetPrintSpeed(byte bValue)
        {
            return SendSystemSetupCmd(1, 0, bValue, 0);
        }
        public bool SetOverallBlackPrintHeat(byte bValue)
        {
            // For a value of 50 the block is 0x1B,0x04,0x00,0x0C,0x01,0x32,0x00, with checksum
            // 0x5E.
            return SendSystemSetupCmd(1, 12, bValue, 0);
        }
        public bool SetOverallColorPrintHeat(byte bValue)
        {
            return SendSystemSetupCmd(1, 13, bValue, 0);
        }
        /// <summary>
        /// Writes offset 19 directly and is separate from the 24-byte PreloadSlide command.
        /// InPreloadMode changes only when a later Refresh reads it.
        /// </summary>
        public bool SetSlidePreloadMode(byte bValue)
        {
            return SendSystemSetupCmd(1, 19, bValue, 0);
        }
        public bool SetVertOffset(byte bValue)
        {
            return SendSystemSetupCmd(1, 10, bValue, 0);
        }
        public bool SetHorzOffset(byte bValue)
        {
            return SendSystemSetupCmd(1, 11, bValue, 0);
        }
        public bool SetSlideType(byte bValue)
        {
            // Uses command 0x0B with sub-code 0 and the value in byte 4. SetSlideCount shares the
            // command but uses sub-code 1, with its value in byte 5.
            try
            {
                byte[] Data = new byte[8];
                Data[0] = 0x1B;
                Data[1] = 0x04;
                Data[2] = 0x0B;
                Data[3] = 0x00;
                Data[4] = bValue;
                Data[5] = 0x00;
                Data[6] = 0x00;
                byte chksum = 0x00;
                for (int idx = 0; idx < Data.Length - 1; idx++)
                    chksum += Data[idx];
                Data[7] = chksum;
                IntPtr pnts = Marshal.AllocCoTaskMem(8);
                try
                {
                    Marshal.Copy(Data, 0, pnts, 8);
                    return _printer.SendBytesToPrinter(_printer.Printer, pnts, 8);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pnts);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetSlideCount(byte bValue)
        {
            try
            {
                // For 25 slides the bytes are 0x1B,0x04,0x0B,0x01,0x00,0x19,0x00, and the checksum
                // is 0x44.
                byte[] Data = new byte[8];
                Data[0] = 0x1B;
                Data[1] = 0x04;
                Data[2] = 0x0B;
                Data[3] = 0x01;
                Data[4] = 0x00;
                Data[5] = bValue;
                Data[6] = 0x00;
                byte chksum = 0x00;
                for (int idx = 0; idx < Data.Length - 1; idx++)
                    chksum += Data[idx];
                Data[7] = chksum;
                IntPtr pnts = Marshal.AllocCoTaskMem(8);
                try
                {
                    Marshal.Copy(Data, 0, pnts, 8);
                    return _printer.SendBytesToPrinter(_printer.Printer, pnts, 8);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pnts);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetHeadResistance(UInt16 bValue)
        {
            // Sends two data bytes, high first, at offset 1 with a length of 2: 1234 (0x04D2) goes
            // out as 0x04 then 0xD2.
            return SendSystemSetupCmd(0x02, 0x01, (byte)((bValue >> 8) & 0xFF), (byte)(bValue & 0xFF));
        }
        public bool SetRibbonHeat(byte bValue, SPRibbonTypes ribbonType)
        {
            // Each panel has its own offset: Mono 5, Yellow 6, Magenta 7, Cyan 8, Black 9.
            if (ribbonType == SPRibbonTypes.Mono)
            {
                return SendSystemSetupCmd(01, 05, bValue, 0);
            }
            else if (ribbonType == SPRibbonTypes.Cyan)
            {
                return SendSystemSetupCmd(01, 08, bValue, 0);
            }
            else if (ribbonType == SPRibbonTypes.Magenta)
            {
                return SendSystemSetupCmd(01, 07, bValue, 0);
            }
            else if (ribbonType == SPRibbonTypes.Yellow)
            {
                return SendSystemSetupCmd(01, 06, bValue, 0);
            }
            else if (ribbonType == SPRibbonTypes.Black)
            {
                return SendSystemSetupCmd(01, 09, bValue, 0);
            }
            // Reached only for SPRibbonTypes.Unknown or an undefined value, and nothing is sent.
            return false;
        }
        public bool RestoreFacDefaults()
        {
            try
            {
                // Command 0x15 with no parameters. The checksum is 0x1B+0x04+0x15 = 0x34.
                byte[] Data = new byte[8];
                Data[0] = 0x1B;
                Data[1] = 0x04;
                Data[2] = 0x15;
                Data[3] = 0x00;
                Data[4] = 0x00;
                Data[5] = 0x00;
                Data[6] = 0x00;
                byte chksum = 0x00;
                for (int idx = 0; idx < Data.Length - 1; idx++)
                    chksum += Data[idx];
                Data[7] = chksum;
                IntPtr pnts = Marshal.AllocCoTaskMem(8);
                try
                {
                    Marshal.Copy(Data, 0, pnts, 8);
                    return _printer.SendBytesToPrinter(_printer.Printer, pnts, 8);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pnts);
                }
            }
            catch (Exception)
            {
                return false;
            }


        }

        public bool SendRawFile(string file)
        {
            // The file name stays set on the shared transport after this call. The result is
            // whatever PrintRawFile reports.
            _printer.File = file;
            return _printer.PrintRawFile();
        }
        public bool SendReset()
        {
            try
            {
                // Command 0x05 with no parameters, checksum 0x24.
                byte[] Data = new byte[8];
                Data[0] = 0x1B;
                Data[1] = 0x04;
                Data[2] = 0x05;
                Data[3] = 0x00;
                Data[4] = 0x00;
                Data[5] = 0x00;
                Data[6] = 0x00;
                byte chksum = 0x00;
                for (int idx = 0; idx < Data.Length - 1; idx++)
                    chksum += Data[idx];
                Data[7] = chksum;
                IntPtr pnts = Marshal.AllocCoTaskMem(8);
                try
                {
                    Marshal.Copy(Data, 0, pnts, 8);
                    return _printer.SendBytesToPrinter(_printer.Printer, pnts, 8);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pnts);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Common layout for the setup writes. Byte 2 is 0 and byte 3 is the setting offset. Byte 4
        /// is the data length the caller passes (1, or 2 for head resistance). Bytes 5 and 6 carry
        /// the data, and byte 7 is the checksum.
        /// </summary>
        private bool SendSystemSetupCmd(byte nBytes, byte offset, byte b1, byte b2)
        {
            try
            {
                byte[] Data = new byte[8];
                Data[0] = 0x1B;
                Data[1] = 0x04;
                Data[2] = 0x00;
                Data[3] = offset;
                Data[4] = nBytes;
                Data[5] = b1;
                Data[6] = b2;
                byte chksum = 0x00;
                for (int idx = 0; idx < Data.Length - 1; idx++)
                    chksum += Data[idx];
                Data[7] = chksum;
                IntPtr pnts = Marshal.AllocCoTaskMem(8);
                try
                {
                    Marshal.Copy(Data, 0, pnts, 8);
                    // No reply is read, so true means only that the transport's send returned true.
                    return _printer.SendBytesToPrinter(_printer.Printer, pnts, 8);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pnts);
                }
            }
            catch (Exception)
            {
                // Any exception becomes false, the same result a failed send gives.
                return false;
            }


        }

        public bool PerformRibbonCalibration()
        {
            try
            {
                // Command 0x10 with no parameters, checksum 0x2F. Cached calibration bytes such as
                // RibbonRedLEDCal change only on a later Refresh.
                byte[] Data = new byte[8];
                Data[0] = 0x1B;
                Data[1] = 0x04;
                Data[2] = 0x10;
                Data[3] = 0x00;
                Data[4] = 0x00;
                Data[5] = 0x00;
                Data[6] = 0x00;
                byte chksum = 0x00;
                for (int idx = 0; idx < Data.Length - 1; idx++)
                    chksum += Data[idx];
                Data[7] = chksum;
                IntPtr pnts = Marshal.AllocCoTaskMem(8);
                try
                {
                    Marshal.Copy(Data, 0, pnts, 8);
                    return _printer.SendBytesToPrinter(_printer.Printer, pnts, 8);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pnts);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
