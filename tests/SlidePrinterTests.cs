// Drives SlidePrinter through its PrintLabel and the stand-in spooler in stubs/: replies are queued
// in NAME.in, and what the printer was sent is read back from NAME.out.
using System;
using System.IO;
using System.Linq;
using System.Text;
using SlideSettings;
using Xunit;

public class SlidePrinterTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, so the reply and output files of one
    /// test never reach another.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The printer name is a path, so the reply file is SP.in and the sent-bytes file is SP.out
    /// beside it.
    /// </summary>
    private string Name => Path.Combine(dir, "SP");

    /// <summary>
    /// Recursive delete removes the .in/.out files and any raw file written by a test.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    private SlidePrinter Installed(params byte[][] replies)
    {
        // Replies are joined in the order given, so consecutive reads see them one after another,
        // e.g. a status block and then a flash-chip block.
        File.WriteAllBytes(Name + ".in", replies.SelectMany(r => r).ToArray());
        return new SlidePrinter(Name);
    }

    /// <summary>
    /// With no .out file (nothing was sent), this returns an empty array, which the failure test
    /// relies on.
    /// </summary>
    private byte[] Sent() => File.Exists(Name + ".out") ? File.ReadAllBytes(Name + ".out") : new byte[0];

    /// <summary>
    /// Builds a 128-byte status block with lead byte 0x1B. 69..70 = 0x012C gives 300 slides, 73 =
    /// 0x01 reports 256 printed, 'B' at 75 means Busy, 'C' at 76 means Closed, and 108..109 hold
    /// panels big-endian, e.g. 350 is 0x01,0x5E.
    /// </summary>
    private static byte[] Status(byte ribbon = 1, int panels = 350)
    {
        var s = new byte[128];
        s[0] = 0x1B;
        // The first 16 characters become FWVersion, and the four after them, at 24..27, appear in
        // parentheses in the report.
        Encoding.ASCII.GetBytes("FW 2.05         A1B2").CopyTo(s, 8);
        s[58] = 3;
        s[59] = ribbon;
        s[69] = 0x01; s[70] = 0x2C;
        s[73] = 0x01;
        s[75] = (byte)'B';
        s[76] = (byte)'C';
        Encoding.ASCII.GetBytes("007").CopyTo(s, 80);
        // Bytes 61..68 are shown in the report as the hex cartridge serial A0A1A2A3A4A5A6A7.
        for (int i = 0; i < 8; i++) s[61 + i] = (byte)(0xA0 + i);
        s[108] = (byte)(panels >> 8); s[109] = (byte)panels;
        return s;
    }

    /// <summary>
    /// Builds a 270-byte flash-chip reply with the description space-padded to 34 bytes at 84 and
    /// the maker at 118.
    /// </summary>
    private static byte[] FlashChip(string description, string maker = "Maker Inc")
    {
        var f = new byte[270];
        Encoding.ASCII.GetBytes(description.PadRight(34)).CopyTo(f, 84);
        Encoding.ASCII.GetBytes(maker).CopyTo(f, 118);
        return f;
    }

    /// <summary>A command block: 0x1B, the body, then the wrapping byte sum of all before it.</summary>
    private static byte[] Block(params byte[] body)
    {
        var b = new byte[] { 0x1B }.Concat(body).ToList();
        // Example: Block(0x04, 0x00, 0, 1, 3, 0) sums 0x1B+0x04+0x01+0x03 and ends with 0x23.
        b.Add((byte)b.Sum(x => x));
        return b.ToArray();
    }

    private static byte[] Bytes(params byte[][] blocks) => blocks.SelectMany(b => b).ToArray();

    [Fact]
    public void Refresh_DecodesStatusBlockLessOverages()
    {
        var s = Status(ribbon: 4);
        // Bytes 33, 57 and 110 set the three flags asserted below; bytes 83..84 give a big-endian
        // 0x04D2, which is 1234.
        s[33] = 0x80; s[57] = 1;
        s[83] = 0x04; s[84] = 0xD2;
        s[96] = 5; s[97] = 6; s[98] = 50; s[99] = 60;
        s[110] = 1;
        var p = Installed(s);
        // Ribbon 4 is CMYK, so only the color overage applies: 350 − 6 = 344 panels, while slides
        // give 300 − 20 = 280. The black overage is ignored.
        p.SlideCarrierOverage = 20;
        p.ColorRibbonOverage = 6;
        p.BlackRibbonOverage = 100;

        Assert.True(p.Refresh(0, 0));

        Assert.Equal("FW 2.05         ", p.FWVersion);
        Assert.Equal(SPSystemStatus.Busy, p.SystemBusy);
        Assert.Equal(SPPrintingStatus.PrinterReady, p.PrintingStatus);
        Assert.Equal(SPCoverFlag.Closed, p.CoverFlag);
        Assert.Empty(p.SystemError);
        Assert.Equal(3, p.MediaType);
        Assert.Equal(RibbonModels.CMYK, p.RibbonType);
        Assert.Equal(344, p.RibbonRemaining);
        Assert.Equal(280, p.SlidesRemaining);
        Assert.Equal(280, p.SlidePercentRemaining);
        Assert.Equal("007", p.USBSerial);
        Assert.True(p.SlideOutputFull);
        Assert.True(p.InPreloadMode);
        Assert.True(p.CartridgeHasBeenRemoved);
        Assert.Equal(1234, p.HeadResistance);
        Assert.Equal(new byte[] { 5, 6, 50, 60 }, new[] { p.TOFOffset, p.HorzOffset, p.OverallBlackPrintHeat, p.OverallColorPrintHeat });
    }

    [Fact]
    public void ToString_ReportsStatusAndLiveFlashChipInfo()
    {
        var s = Status();
        // Error bytes 0x10,0x01 are read little-endian as 0x0110, which the report lists as
        // PaperOut and RibbonOut.
        s[28] = 0x10; s[29] = 0x01;
        var p = Installed(s, FlashChip("Red Mono;X;LOT42"));
        Assert.True(p.Refresh(0, 0));

        // For Mono the report shows 350 − 200 = 150 panels. The flash description "Red
        // Mono;X;LOT42" splits on ';' into the serial text and lot LOT42.
        Assert.Equal("----  Slide Printer ----\r\n" +
                     "    FW Ver: FW 2.05         (A1B2)\r\n" +
                     "    Status: Busy\r\n" +
                     "    Error: PaperOut\r\n" +
                     "    Error: RibbonOut\r\n" +
                     "    Media Type: 3\r\n" +
                     "    Ribbon Type: Mono\r\n" +
                     "    Ribbon Panels Remaining: 150\r\n" +
                     "    Slides Remaining: 300\r\n" +
                     "    Slides Printed: 256\r\n" +
                     "    Cover: Closed\r\n" +
                     "    Cartridge Serial: A0A1A2A3A4A5A6A7\r\n" +
                     "    Ribbon Serial: Maker Inc  Red Mono\r\n" +
                     "    Ribbon Lot Number: LOT42\r\n", p.ToString());
        // ToString sends this flash-chip request. Its last byte is 0x1B+0x04+0x12+0x41 = 0x72.
        Assert.Equal(new byte[] { 0x1B, 0x04, 0x12, 0x41, 0x00, 0x00, 0x00, 0x72 }, Sent());
    }

    [Fact]
    public void PreloadSlide_SendsBlockForInstalledRibbon()
    {
        // The heat used comes from byte 98 (black) for Mono and from byte 99 (color) for CMYK.
        var mono = Status(ribbon: 1);
        mono[98] = 50;
        var cmyk = Status(ribbon: 4);
        cmyk[99] = 60;
        var p = Installed(mono, cmyk);

        // Each call reads one status block, so the first preload sees Mono and the second sees
        // CMYK.
        Assert.True(p.PreloadSlide());
        Assert.True(p.PreloadSlide());

        var now = DateTime.Now;
        // The block carries the ribbon code as the panel, the heat, today's month, day and
        // two-digit year, then 13 zero bytes, for a 22-byte body.
        byte[] Preload(byte panel, byte heat) =>
            Block(new byte[] { 0x51, 0x16, 0x01, panel, heat, 0, (byte)now.Month, (byte)now.Day, (byte)(now.Year % 100) }.Concat(new byte[13]).ToArray());
        Assert.Equal(Bytes(Preload(1, 50), Preload(4, 60)), Sent());
    }

    [Fact]
    public void SetupSetters_SendSetupBlocks()
    {
        var p = Installed();
        Assert.True(p.SetPrintSpeed(3));
        Assert.True(p.SetOverallBlackPrintHeat(50));
        Assert.True(p.SetOverallColorPrintHeat(60));
        Assert.True(p.SetVertOffset(7));
        Assert.True(p.SetHorzOffset(8));
        Assert.True(p.SetSlidePreloadMode(1));
        Assert.True(p.SetHeadResistance(1234));
        foreach (var panel in new[] { SPRibbonTypes.Mono, SPRibbonTypes.Yellow, SPRibbonTypes.Magenta, SPRibbonTypes.Cyan, SPRibbonTypes.Black })
            Assert.True(p.SetRibbonHeat(40, panel));

        // Setup blocks are 0x04, 0x00, a setting id, a length, then a big-endian value. Black heat
        // is id 12 and is spelled out: 0x32 is 50, and the checksum is 0x5E. Ribbon heats for Mono
        // through Black use ids 5 to 9.
        Assert.Equal(Bytes(Block(0x04, 0x00, 0, 1, 3, 0),
                           new byte[] { 0x1B, 0x04, 0x00, 0x0C, 0x01, 0x32, 0x00, 0x5E },
                           Block(0x04, 0x00, 13, 1, 60, 0),
                           Block(0x04, 0x00, 10, 1, 7, 0),
                           Block(0x04, 0x00, 11, 1, 8, 0),
                           Block(0x04, 0x00, 19, 1, 1, 0),
                           Block(0x04, 0x00, 1, 2, 0x04, 0xD2),
                           Block(0x04, 0x00, 5, 1, 40, 0),
                           Block(0x04, 0x00, 6, 1, 40, 0),
                           Block(0x04, 0x00, 7, 1, 40, 0),
                           Block(0x04, 0x00, 8, 1, 40, 0),
                           Block(0x04, 0x00, 9, 1, 40, 0)), Sent());
    }

    [Fact]
    public void SlideCartridgeSetters_SendTypeAndCount()
    {
        var p = Installed();
        Assert.True(p.SetSlideType(2));
        Assert.True(p.SetSlideCount(25));
        // The count 25 is sent as 0x00,0x19, with the checksum 0x44.
        Assert.Equal(Bytes(Block(0x04, 0x0B, 0x00, 2, 0, 0),
                           new byte[] { 0x1B, 0x04, 0x0B, 0x01, 0x00, 0x19, 0x00, 0x44 }), Sent());
    }

    [Fact]
    public void SetUSBSerial_SendsDigitAsAscii()
    {
        var p = Installed();
        Assert.True(p.SetUSBSerial(3));
        // The digit 3 is sent as the ASCII text "003", that is 0x30 0x30 0x33.
        Assert.Equal(new byte[] { 0x1B, 0x04, 0x0C, 0x30, 0x30, 0x33, 0x00, 0xBE }, Sent());
    }

    [Fact]
    public void MaintenanceCommands_SendTheirBlocks()
    {
        var p = Installed();
        Assert.True(p.SendReset());
        Assert.True(p.RestoreFacDefaults());
        Assert.True(p.PerformRibbonCalibration());
        // Reset, factory defaults and calibration differ only in command byte 0x05, 0x15 and 0x10,
        // so their checksums are 0x24, 0x34 and 0x2F.
        Assert.Equal(new byte[] { 0x1B, 0x04, 0x05, 0, 0, 0, 0, 0x24,
                                  0x1B, 0x04, 0x15, 0, 0, 0, 0, 0x34,
                                  0x1B, 0x04, 0x10, 0, 0, 0, 0, 0x2F }, Sent());
    }

    [Fact]
    public void SendRawFile_SendsEveryByteOfTheFile()
    {
        var p = Installed();
        var file = Path.Combine(dir, "label.prn");
        // The 1000 bytes run through 0..255 several times, so any dropped or reordered chunk
        // changes the output.
        var content = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(file, content);
        Assert.True(p.SendRawFile(file));
        Assert.Equal(content, Sent());
    }

    [Fact]
    public void Refresh_FailsAfterRetriesOnNoReplyWrongLeadByteOrShortReply()
    {
        var wrongLead = Status();
        wrongLead[0] = 0x1C;
        var p = Installed(Status(), wrongLead, wrongLead, wrongLead, Status());
        Assert.True(p.Refresh(0, 0));

        // With 2 retries Refresh makes three reads, which uses up the three wrong-lead blocks. The
        // 128 bytes left are the final good Status.
        Assert.False(p.Refresh(2, 0));
        Assert.Equal(128, new FileInfo(Name + ".in").Length);
        Assert.Equal("----  Slide Printer ----\r\n    NOT CONNECTED\r\n", p.ToString());

        // A reply one byte short of 128 must fail, and so must the call after it.
        File.WriteAllBytes(Name + ".in", Status().Take(127).ToArray());
        Assert.False(p.Refresh(0, 0));
        Assert.False(p.Refresh(0, 0));
    }

    [Fact]
    public void Refresh_AcceptsGoodBlockOnRetry()
    {
        var wrongLead = Status();
        // With one retry, the rejected first block is followed by a read of the good one.
        wrongLead[0] = 0;
        var p = Installed(wrongLead, Status());
        Assert.True(p.Refresh(1, 0));
        Assert.Equal(RibbonModels.Mono, p.RibbonType);
    }

    [Fact]
    public void Refresh_DecodesEveryErrorBitOfLittleEndianWord()
    {
        var s = Status();
        // The low byte comes first, giving 0xE001. The expected list is exactly these two errors
        // in this order.
        s[28] = 0x01; s[29] = 0xE0;
        var p = Installed(s);
        Assert.True(p.Refresh(0, 0));
        Assert.Equal(0xE001, p.ErrorBytes);
        Assert.Equal(new object[] { SPSystemErrors.HeadLifterError, SPSystemErrors.RibbonSupplyContact }, p.SystemError.ToArray());
    }

    [Fact]
    public void Refresh_OveragesFloorAtZeroAndPickByRibbon()
    {
        // Slides 300 − 300 and Mono panels 100 − 120 both floor at 0. Ribbon 0xFF is Missing and
        // takes the color overage: 100 − 30 = 70.
        var p = Installed(Status(ribbon: 1, panels: 100), Status(ribbon: 0xFF, panels: 100));
        p.SlideCarrierOverage = 300;
        p.BlackRibbonOverage = 120;
        p.ColorRibbonOverage = 30;

        Assert.True(p.Refresh(0, 0));
        Assert.Equal(0, p.SlidesRemaining);
        Assert.Equal(0, p.RibbonRemaining);

        Assert.True(p.Refresh(0, 0));
        Assert.Equal(RibbonModels.Missing, p.RibbonType);
        Assert.Equal(70, p.RibbonRemaining);
    }

    [Fact]
    public void Refresh_BusyCoverAndPrintingBytesFallBack()
    {
        var other = Status();
        // Unrecognized status letters fall back to PowerOff and Open, and byte 79 = 0x40 makes
        // printing Busy. Zero bytes, checked next, give Idle and Unknown.
        other[75] = (byte)'X'; other[76] = (byte)'O'; other[79] = 0x40;
        var unknown = Status();
        unknown[75] = 0; unknown[76] = 0;
        var p = Installed(other, unknown);

        Assert.True(p.Refresh(0, 0));
        Assert.Equal(SPSystemStatus.PowerOff, p.SystemBusy);
        Assert.Equal(SPCoverFlag.Open, p.CoverFlag);
        Assert.Equal(SPPrintingStatus.PrinterBusy, p.PrintingStatus);

        Assert.True(p.Refresh(0, 0));
        Assert.Equal(SPSystemStatus.Idle, p.SystemBusy);
        Assert.Equal(SPCoverFlag.Unknown, p.CoverFlag);
    }

    [Fact]
    public void ToString_FloorsMonoPanelsAndSplitsFlashChipDescription()
    {
        // Each ToString reads the next flash reply. Two parts keep the first part, no ';' shows
        // the first 13 characters, four parts show the whole text, and a 100-byte reply shows '?'.
        var p = Installed(Status(ribbon: 1, panels: 150), FlashChip("Blue Mono;X"), FlashChip("Slide Ribbon 12"),
                          FlashChip("A;B;C;D"), new byte[100]);
        Assert.True(p.Refresh(0, 0));

        var report = p.ToString();
        // Mono panels of 150 minus 200 floor at 0.
        Assert.Contains("    Ribbon Panels Remaining: 0\r\n", report);
        Assert.EndsWith("    Ribbon Serial: Maker Inc  Blue Mono\r\n    Ribbon Lot Number: ?\r\n", report);
        Assert.EndsWith("    Ribbon Serial: Maker Inc  Slide Ribbon \r\n    Ribbon Lot Number: ?\r\n", p.ToString());
        Assert.EndsWith("    Ribbon Serial: Maker Inc  A;B;C;D\r\n    Ribbon Lot Number: ?\r\n", p.ToString());
        Assert.EndsWith("    Ribbon Serial: ?  ?\r\n    Ribbon Lot Number: ?\r\n", p.ToString());
    }

    [Fact]
    public void Commands_WithBadInputOrNoPrinterSendNothing()
    {
        // Ribbon 2 makes PreloadSlide fail. Neither heat panel Unknown nor serial 10 nor a missing
        // file may reach the output.
        var p = Installed(Status(ribbon: 2));
        Assert.False(p.PreloadSlide());
        Assert.False(p.SetRibbonHeat(40, SPRibbonTypes.Unknown));
        Assert.False(p.SetUSBSerial(10));
        Assert.False(p.SendRawFile(Path.Combine(dir, "missing.prn")));
        Assert.Empty(Sent());

        // A name with no reply file makes both sending and refreshing fail.
        var absent = new SlidePrinter(Path.Combine(dir, "absent"));
        Assert.False(absent.SendReset());
        Assert.False(absent.Refresh(0, 0));
    }
}
