using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The scripts share static state (Input, Time, the singletons): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Scene
{
    /// <summary>
    /// Each data line is one run: a count, then an RGB565 value with the high byte first. 248 0 is
    /// 0xF800 (red), 7 224 is 0x07E0 (green) and 0 31 is 0x001F (blue), so 3+2+3 = 8 pixels fill
    /// the 4x2 image.
    /// </summary>
    public const string ImageTxt = "name=logo\nwidth=4\nheight=2\nsize=8\n[data]\n3 248 0\n2 7 224\n3 0 31\n";
    /// <summary>
    /// The comment line holds a token that must not become a glyph. 0b101 has three bits, so
    /// parsing keeps it but cleaning and upload drop it. That leaves 0x18 0x24 0x7E 0x42: two
    /// glyphs of two bytes each.
    /// </summary>
    public const string FontTxt = "name=tiny\nwidth=8\nheight=2\nsize=4\n[data]\n// 0b11111111 is no glyph\n"
        + "0b00011000, 0b00100100, // 0x41 'A'\n0b101, 0b01111110, 0b01000010 // 0x42 'B'\n";

    public static string Write(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    public static T Get<T>(this Player p, string name) => p.Find(name).GetComponent<T>();
    public static string Text(this Player p, string name) => p.Get<TMP_InputField>(name).text;
    public static string Message(this Player p) => p.Get<TMP_Text>("MSG").text;

    public static void Run(this Player p, params string[] commands)
    {
        foreach (string c in commands) Assert.Equal("", p.Do(c));
    }
}

// The chip stand-in on a pty, started and stopped by the tests.
public class ChipFixture : IDisposable
{
    /// <summary>
    /// A new Guid for each fixture keeps separate runs from sharing a pty path or an output folder.
    /// </summary>
    public readonly string Port = Path.Combine(Path.GetTempPath(), "chip-" + Guid.NewGuid().ToString("N"));
    public string OutDir => Port + "-out";
    readonly Process chip;

    public ChipFixture()
    {
        // Four levels up from the test binaries is taken as the root that holds stubs/chip/start.
        string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..");
        chip = Process.Start(new ProcessStartInfo(Path.Combine(root, "stubs/chip/start"), Port + " " + OutDir) { UseShellExecute = false });
        // Waits up to 100 × 50 ms, five seconds in all, for the pty path to appear, and does not
        // throw if it never does.
        for (int i = 0; i < 100 && !File.Exists(Port); i++) Thread.Sleep(50);
    }

    public void Dispose()
    {
        chip.Kill();
        Directory.Delete(OutDir, true);
    }
}

public class ChipTests : IClassFixture<ChipFixture>
{
    readonly ChipFixture chip;
    public ChipTests(ChipFixture chip) { this.chip = chip; }

    [Fact]
    public void Connect_OpensThePickedPort_OrShowsTheModal()
    {
        // The array is the port list; index 0 names a path that does not exist.
        var p = new Player(new[] { chip.Port + "-none", chip.Port });
        p.Run("set Ports 1", "click Connect");
        // Find throws when no MSG object exists, so a good connect opens no modal.
        Assert.Throws<ArgumentException>(() => p.Find("MSG"));
        Assert.Equal(chip.Port, p.Get<ImageUpload>("Uploader").currentPort);

        p.Run("set Ports 0", "click Connect");
        Assert.Equal("Could not open COM port (busy / access denied).", p.Message());
        p.Run("click OK", "click UploadImage");
        Assert.Equal("Could not open COM port (Access Denied / port in use).", p.Message());
    }

    [Fact]
    public void UploadImage_StoresItsMetadataAndRleOnTheChip()
    {
        var p = new Player(new[] { chip.Port });
        var up = p.Get<ImageUpload>("Uploader");
        up.LoadImageUI(up.LoadImageTxt(Scene.Write(Scene.ImageTxt)));
        p.Run("click UploadImage");
        Assert.Equal("Image upload complete!", p.Message());

        byte[] pixels = up.BuildPixelData();
        Assert.Equal(new byte[] { 3, 248, 0, 2, 7, 224, 3, 0, 31 }, pixels);
        var meta = new byte[128];
        meta[0] = 0x5A;
        meta[1] = 0xA5;
        Encoding.ASCII.GetBytes("logo").CopyTo(meta, 2);
        meta[34] = 4;
        meta[35] = 2;
        // 9 fits in the low byte of the size, so the other three size bytes and the rest of the
        // 128 stay zero.
        meta[36] = (byte)pixels.Length;
        Assert.Equal(meta.Concat(pixels), File.ReadAllBytes(Path.Combine(chip.OutDir, "logo.image")));

        // More than 65535 bytes of runs
        p.Run("click OK", "set Name big", "set Data " + string.Concat(Enumerable.Repeat("1 2 3\\n", 21846)), "click UploadImage");
        Assert.Equal("Image upload complete!", p.Message());
        Assert.Equal(128 + 65538, new FileInfo(Path.Combine(chip.OutDir, "big.image")).Length);
    }

    [Fact]
    public void UploadFont_StoresItsGlyphsOnTheChip()
    {
        var p = new Player(new[] { chip.Port });
        var up = p.Get<ImageUpload>("Uploader");
        up.LoadFontUI(up.LoadFontTxt(Scene.Write(Scene.FontTxt)));
        p.Run("click OpenFonts", "click UploadFont");
        Assert.Equal("Font upload complete!", p.Message());

        byte[] file = File.ReadAllBytes(Path.Combine(chip.OutDir, "tiny.font"));
        Assert.Equal("tiny", Encoding.ASCII.GetString(file, 2, 4));
        // The size 4 counts the four glyph bytes left after 0b101 is dropped.
        Assert.Equal(new byte[] { 8, 2, 4, 0, 0, 0, 2, 2 }, file.Skip(34).Take(8));   // width, height, size, glyphs, bytes each
        Assert.Equal(new byte[] { 0x18, 0x24, 0x7E, 0x42 }, file.Skip(128));

        // Cleaned first: the same glyphs
        p.Run("click OK", "click CleanFont", "click UploadFont");
        // Cleaning removes 0b101 from the text, but the upload had already left it out, so the
        // stored file is the same byte for byte.
        Assert.Equal(file, File.ReadAllBytes(Path.Combine(chip.OutDir, "tiny.font")));
    }

    [Fact]
    public void SerialPortManager_KeepsOneConnection()
    {
        // Building a Player sets up the scene that SerialPortManager.I is read from.
        new Player(new string[0]);
        SerialPortManager serial = SerialPortManager.I;
        Assert.False(serial.EnsureConnected(chip.Port + "-none"));
        Assert.True(serial.EnsureConnected(chip.Port));
        var port = serial.Serial;
        // A second call for the same port keeps the open connection instead of reopening it.
        Assert.True(serial.EnsureConnected(chip.Port));
        Assert.Same(port, serial.Serial);

        // A frame with a bad CRC: the chip answers FAIL with its seq
        byte[] frame = { 3, 0xA7, 9, 1, 0 };
        Assert.True(serial.WriteBytes(frame, frame.Length));
        // The reply is COBS-encoded too: 4 is the code byte ahead of FAIL (0xB3) and the echoed
        // seq 9. Its CRC and delimiter stay unread.
        Assert.Equal(new[] { 4, 0xB3, 9 }, new[] { port.ReadByte(), port.ReadByte(), port.ReadByte() });

        serial.Disconnect();
        Assert.False(serial.IsConnected);
        Assert.False(serial.WriteBytes(frame, frame.Length));
    }
}

public class ScreenTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh Player.
    /// </summary>
    readonly Player p = new Player(new[] { "/dev/null" });

    [Fact]
    public void ChoosingAnImage_FillsTheFieldsAndFitsThePreview()
    {
        var up = p.Get<ImageUpload>("Uploader");
        up.LoadImageUI(up.LoadImageTxt(Scene.Write(Scene.ImageTxt)));
        Assert.Equal(new[] { "logo", "4", "2", "8", "3 248 0\n2 7 224\n3 0 31" },
            new[] { "Name", "Width", "Height", "Size", "Data" }.Select(p.Text));

        // Image rows are R R R G on top and G B B B below, so the bottom row's blues come first: 0
        // 255 255 255, then four zeros.
        var tex = (Texture2D)up.previewImage.texture;
        Assert.Equal(new[] { 4, 2 }, new[] { tex.width, tex.height });
        Assert.Equal(new[] { 256f, 128f }, new[] { up.previewImage.rectTransform.sizeDelta.x, up.previewImage.rectTransform.sizeDelta.y });
        // Flipped: the texture's first row is the image's last (green, then blue)
        Assert.Equal(new byte[] { 0, 255, 255, 255, 0, 0, 0, 0 }, tex.GetPixels32().Select(c => c.b));
    }

    [Fact]
    public void ChoosingAndCleaningAFont_KeepsTheEightBitTokens()
    {
        var up = p.Get<ImageUpload>("Uploader");
        ParsedFontFile font = up.LoadFontTxt(Scene.Write(Scene.FontTxt));
        // Loading keeps every token, 0b101 included as 0x05; only cleaning drops tokens that are
        // not eight bits.
        Assert.Equal(new byte[] { 0x18, 0x24, 0x05, 0x7E, 0x42 }, font.fontBytes);
        up.LoadFontUI(font);
        Assert.Equal(new[] { "tiny", "8", "2", "4" }, new[] { "FontName", "FontWidth", "FontHeight", "FontSize" }.Select(p.Text));

        p.Run("click CleanFont");
        Assert.Equal("00011000\n00100100\n01111110\n01000010", p.Text("FontData"));
    }

    [Theory]
    [InlineData("OpenChips", 0)]
    [InlineData("OpenFonts", 1)]
    [InlineData("OpenImages", 2)]
    public void SwitchScreens_ShowsOneScreen(string button, int shown)
    {
        p.Run("click " + button);
        string[] screens = { "Chips", "Fonts", "Images" };
        // Only the chosen screen has alpha 1 and takes input; the others are hidden and let clicks
        // through.
        Assert.Equal(screens.Select((s, i) => i == shown ? "1 True True" : "0 False False"),
            screens.Select(s => p.Get<CanvasGroup>(s)).Select(g => $"{g.alpha} {g.interactable} {g.blocksRaycasts}"));
    }

    [Fact]
    public void OpcodePopup_ComposesChipCode()
    {
        // With Reg1 on, Arg1 3 becomes "#R3". Hex and binary arguments come out as uppercase hex:
        // 0x1f gives 0x1F, 0b101 gives 0x5.
        p.Run("click OpenChips", "click Opcodes", "set Arg1 3", "set Reg1 on", "set Arg2 0x1f", "set Arg3 0b101",
            "set ArgsPanel.OpcodeStr ADD", "click AddOpcode");
        Assert.False(p.Find("OpPanel").activeSelf);
        // Adding closes the panel, resets each argument to "0" and turns Reg1 off.
        Assert.Equal(new[] { "0", "0", "0" }, new[] { "Arg1", "Arg2", "Arg3" }.Select(p.Text));
        Assert.False(p.Get<Toggle>("Reg1").isOn);

        // "zz" does not parse and is written as 0x0. Arg3 still holds the reset "0", and 12 prints
        // as 0xC.
        p.Run("click Opcodes", "set Arg1 12", "set Arg2 zz", "click AddOpcode", "click Opcodes", "set Arg1 main",
            "click AddOpcodeFunc", "click AddOpcodeEndFunc");
        Assert.Equal("ADD #R3 0x1F 0x5\nADD 0xC 0x0 0x0\nFUNC main\nENDFUNC\n", p.Text("Code"));
        // The function path leaves Arg1 empty, unlike the "0" left after AddOpcode.
        Assert.Equal("", p.Text("Arg1"));
        Assert.False(p.Find("OpPanel").activeSelf);
    }

    [Fact]
    public void Modal_CallsBackAndCloses()
    {
        var up = p.Get<ImageUpload>("Uploader");
        foreach (var (button, expected) in new[] { ("OK", true), ("Cancel", false) })
        {
            bool? result = null;
            Modal m = UnityEngine.Object.Instantiate(up.modalPrefab, up.modalParent.transform);
            m.ShowMessage("Sure?", true, r => result = r);
            Assert.Contains("MSG [460,340 360x100] \"Sure?\"", p.Do("show"));
            p.Run("click " + button);
            Assert.Equal(expected, result);
            // Unity's bool conversion is false for a destroyed object, so either button also
            // destroys the modal.
            Assert.False(m);
        }
    }

    [Fact]
    public void Tooltip_ShowsAfterTheDelay_FlippedByTheQuarter()
    {
        RectTransform box = p.Get<TooltipManager>("Tooltip").tooltipRoot;
        // Moving only starts the delay; the box stays hidden until the wait passes it.
        p.Run("move 30 690");
        Assert.False(box.gameObject.activeSelf);
        p.Run("wait 1.1");
        Assert.True(box.gameObject.activeSelf);
        Assert.Equal("Chip code", p.Get<TMP_Text>("TooltipText").text);
        // Near the top left the pivot is (0,1), so the box hangs down and to the right. At 870,320
        // below, the pivot is (1,0), so it sits up and to the left.
        Assert.Equal(new[] { 0f, 1f, -596f, 316f }, new[] { box.pivot.x, box.pivot.y, box.anchoredPosition.x, box.anchoredPosition.y });

        p.Run("move 870 320");
        Assert.False(box.gameObject.activeSelf);
        p.Run("wait 1.1");
        Assert.Equal("Add an opcode", p.Get<TMP_Text>("TooltipText").text);
        Assert.Equal(new[] { 1f, 0f, 216f, -26f }, new[] { box.pivot.x, box.pivot.y, box.anchoredPosition.x, box.anchoredPosition.y });
        p.Run("move 700 100");
        Assert.False(box.gameObject.activeSelf);
    }

    [Fact]
    public void ContextMenu_CopiesCutsPastesAndSelects()
    {
        var code = p.Get<TMP_InputField>("Code");
        GameObject menu = p.Find("Menu");
        code.text = "hello world";
        // A right click at 900,300 misses Code, so no menu opens.
        p.Run("mouse 1 900 300");
        Assert.False(menu.activeSelf);
        p.Run("mouse 1 100 300");
        Assert.True(menu.activeSelf);
        // A left click close to the right-click point leaves the menu open.
        p.Run("mouse 0 110 290");
        Assert.True(menu.activeSelf);

        code.selectionAnchorPosition = 0;
        code.selectionFocusPosition = 5;
        p.Run("click Copy");
        Assert.Equal("hello", GUIUtility.systemCopyBuffer);
        Assert.False(menu.activeSelf);

        code.selectionAnchorPosition = 11;
        // Anchor 11 with focus still at 5 selects " world" backwards, and Cut removes it.
        p.Run("click Cut");
        Assert.Equal(new[] { "hello", " world" }, new[] { code.text, GUIUtility.systemCopyBuffer });
        p.Run("click Paste");
        Assert.Equal("hello world", code.text);
        // The caret ends after the pasted text.
        Assert.Equal(11, code.caretPosition);
        p.Run("click SelectAll");
        Assert.Equal(new[] { 0, 11 }, new[] { code.selectionAnchorPosition, code.selectionFocusPosition });

        p.Run("mouse 1 100 300", "key Escape");
        Assert.False(menu.activeSelf);
        p.Run("mouse 1 100 300", "mouse 0 900 600");
        Assert.False(menu.activeSelf);

        // A menu on the input's own canvas: hiding it leaves the canvas shown
        var cm = p.Get<TMP_ContextMenu>("Code");
        // Moves the panel under the input's own canvas, so closing has to hide just the panel.
        cm.menuCanvas = cm.inputCanvas;
        cm.menuPanel.SetParent(cm.inputCanvas.transform, false);
        p.Run("mouse 1 100 300");
        Assert.True(cm.menuPanel.gameObject.activeInHierarchy);
        p.Run("key Escape");
        Assert.Equal(new[] { true, false }, new[] { cm.inputCanvas.gameObject.activeSelf, cm.menuPanel.gameObject.activeSelf });
    }

    [Fact]
    public void CodeView_AndCodeText_FollowCode()
    {
        p.Run("set Code MOV 1\\nADD 2");
        var view = p.Get<RichDisplayInputField>("CodeView");
        Assert.Equal(new[] { "MOV 1\nADD 2", "MOV 1\nADD 2" }, new[] { view.text, p.Get<TMP_Text>("CodeText").text });
        Assert.True(view.readOnly);

        p.Get<TMP_InputField>("Code").textViewport.anchoredPosition = new Vector2(0, 40);
        // The empty command is enough for the view to pick up Code's viewport offset.
        p.Run("");
        Assert.Equal(40f, view.textViewport.anchoredPosition.y);

        view.SetRichTextAndRefresh("<b>x</b>");
        // 8 is the length of "<b>x</b>", so the tags count as characters and are not read as
        // markup.
        Assert.Equal(8, view.textComponent.textInfo.characterCount);
    }

    [Fact]
    public void ListBox_AddsSelectsRemovesAndClears()
    {
        var files = p.Get<ListBox>("Files");
        string selected = null;
        files.OnItemSelected = s => selected = s;
        // The click on "Item(Clone)" picks b.txt, the second item added.
        p.Run("Files.AddItem a.txt /x/a.txt", "Files.AddItem b.txt /x/b.txt", "click Item(Clone)");
        Assert.Equal("b.txt", selected);
        Assert.Equal("/x/b.txt\n", p.Do("Files.GetSelectedFilePath"));

        Transform[] items = files.contentParent.Cast<Transform>().ToArray();
        items[0].GetComponent<Button>().onClick.Invoke();
        // Selecting the first item turns its highlight on and the other item's off.
        Assert.Equal(new[] { true, false }, items.Select(i => i.gameObject.GetComponentInChildren<Image>().enabled));

        p.Run("Files.RemoveSelected");
        Assert.Equal(new[] { items[1] }, files.contentParent.Cast<Transform>());
        // After RemoveSelected nothing is selected, and the command prints "null".
        Assert.Equal("null\n", p.Do("Files.GetSelectedFilePath"));
        p.Run("Files.Clear");
        Assert.Empty(files.contentParent);
    }
}

public class RuleTests
{
    readonly ImageUpload up = new Player(new string[0]).Get<ImageUpload>("Uploader");

    [Fact]
    public void DecodeImageRLE_ExpandsRgb565_AndClipsRunsAtTheImage()
    {
        var img = new ParsedImageFile { width = 2, height = 1 };
        // Run 1 of 0x8410 gives r 16, g 32 and b 16. These scale as 16*255/31 = 131 and 32*255/63
        // = 129. The run of 5 white pixels is cut to the single pixel left in the 2x1 image.
        img.pixelData.AddRange(new byte[] { 1, 0x84, 0x10, 5, 0xFF, 0xFF });
        Color32[] pixels = up.DecodeImageRLE(img);
        Assert.Equal(new[] { "131 129 131", "255 255 255" }, pixels.Select(c => $"{c.r} {c.g} {c.b}"));
    }

    [Fact]
    public void BuildPixelData_SkipsLinesThatAreNotThreeBytes()
    {
        // Kept are "3 248 0" and the trimmed " 2 7 224 ". Dropped are the empty line, "1 2" (two
        // values), "300 1 2" (past a byte) and "x 1 2".
        up.codeInput.text = "3 248 0\n\n1 2\n300 1 2\nx 1 2\n 2 7 224 ";
        Assert.Equal(new byte[] { 3, 248, 0, 2, 7, 224 }, up.BuildPixelData());
    }

    [Fact]
    public void BuildFontPixelBytesFrom_SkipsLinesThatAreNotEightBits()
    {
        // Only the two eight-character lines count: "10000001" is 0x81 and "11111111" is 0xFF. The
        // three-bit line, the empty line and the nine-bit line are dropped.
        Assert.Equal(new byte[] { 0x81, 0xFF }, up.BuildFontPixelBytesFrom("10000001\n101\n\n111111111\n11111111"));
    }
}
