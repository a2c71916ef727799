/*
 * Loads image and font description files from text, shows them in Unity UI fields with an image
 * preview, and uploads them to a device over a serial port. Image files carry header lines and
 * run-length triples: a count plus a two-byte RGB565 colour. Font files carry rows of 8-bit binary
 * masks. Both uploads build a 128-byte metadata block, then send begin, chunk and save commands
 * for the metadata and then for the data; each packet is command, sequence, payload and CRC-8,
 * COBS-encoded with a zero delimiter. After every packet the code blocks in WaitForResponse for a
 * reply with the same sequence number and stops at the first reply that is not DONE, using a
 * single serial port field opened on demand from the dropdown and closed on destroy or quit.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO.Ports;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Windows.Forms;
using Ookii.Dialogs;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using System.Threading;

/// <summary>
/// Result of LoadImageTxt: header values plus the data section, kept both as raw text for the
/// editor box and as flat bytes, three per run.
/// </summary>
public class ParsedImageFile
{
    public string name;
    public int width;
    public int height;
    public int size;

    /// <summary>
    /// Always a multiple of three (count, high colour byte, low colour byte per run), which
    /// DecodeImageRLE relies on when it steps by three.
    /// </summary>
    public List<byte> pixelData = new List<byte>();
    /// <summary>
    /// Data lines joined with newlines, including lines that did not parse as three numbers.
    /// </summary>
    public string dataText;
}

/// <summary>
/// Result of LoadFontTxt; rows feed the font text box and fontBytes holds every 0b token converted
/// to a byte.
/// </summary>
public class ParsedFontFile
{
    public string name;
    public int width;
    public int height;
    public int size;

    public List<string> rows = new List<string>();
    public List<byte> fontBytes = new List<byte>();
}

/// <summary>
/// Classification that WaitForResponse gives a reply; Timeout also covers a frame that failed to
/// decode, and Unknown covers a code outside the known set that the caller listed as expected.
/// </summary>
public enum ResponseType
{
    Ack,
    Done,
    Retry,
    Fail,
    UploadMode,
    Unknown,
    Timeout
}

// A chip's answer: [code][seq][payload...]
public class Response
{
    public ResponseType Type;
    public byte Seq;
    /// <summary>
    /// Holds every byte after code and sequence, so the frame's trailing byte is included.
    /// </summary>
    public byte[] Payload;
}

/// <summary>
/// Unity component whose public methods the UI calls; all serial work runs synchronously on the
/// calling thread, so the frame stalls while an upload waits for replies.
/// </summary>
public class ImageUpload : MonoBehaviour
{
    public TMP_InputField imagePathInput;
    public string dataText;
    // ---------------------------
    // USB Picture sending
    // ---------------------------
    // Image Metadata
    public TMP_InputField filePathInput; // This is the .txt file path
    public TMP_InputField nameInput;
    public TMP_InputField widthInput; // Width of image pixel data
    public TMP_InputField heightInput; // Height of image pixel data
    /// <summary>
    /// Shown to the user but not read by UploadImage, which writes the measured data length into
    /// the metadata instead.
    /// </summary>
    public TMP_InputField sizeInput;
    public TMP_InputField codeInput; // This is pixel data of the image

    public RawImage previewImage;
    // Assign your square box (UI Image or RectTransform) in Inspector:
    public RectTransform previewBox;

    // ------------------------------------------------------------
    // Protocol constants (must match CHIP)
    // ------------------------------------------------------------
    // Image commands
    public const byte CMD_IMG_META_BEGIN = 0xA0;
    public const byte CMD_IMG_META_CHUNK = 0xA1;
    public const byte CMD_IMG_META_SAVE = 0xA2;
    /// <summary>
    /// The data commands repeat the begin/chunk/save pattern of the metadata commands, and the font
    /// commands use the same low nibbles in the 0xC0 range.
    /// </summary>
    public const byte CMD_IMG_DATA_BEGIN = 0xA3;
    public const byte CMD_IMG_DATA_CHUNK = 0xA4;
    public const byte CMD_IMG_DATA_SAVE = 0xA5;

    // Font commands
    public const byte CMD_FONT_META_BEGIN = 0xC0;
    public const byte CMD_FONT_META_CHUNK = 0xC1;
    public const byte CMD_FONT_META_SAVE = 0xC2;
    public const byte CMD_FONT_DATA_BEGIN = 0xC3;
    public const byte CMD_FONT_DATA_CHUNK = 0xC4;
    public const byte CMD_FONT_DATA_SAVE = 0xC5;

    // Response codes
    public const byte RESP_ACK = 0xB0;
    public const byte RESP_RETRY = 0xB1;
    public const byte RESP_DONE = 0xB2;
    public const byte RESP_FAIL = 0xB3;

    // Commands
    public const byte CMD_CHANGE_SCREEN = 0xB6;
    /// <summary>
    /// WaitForResponse maps the two upload-mode replies below to UploadMode and Fail.
    /// </summary>
    public const byte CMD_UPLOAD_MODE_CHECK = 0xAF;

    // Responses
    public const byte RESP_UPLOAD_MODE_OK = 0x05;
    public const byte RESP_UPLOAD_MODE_BAD = 0x06;

    // ---- Command Sequencing ----
    private byte seq = 0;

    // ---- Main COM Port managing -----
    private SerialPort serial;
    public TMP_Dropdown portDropdown;
    /// <summary>
    /// Set from the dropdown by Connect and EnsureConnected.
    /// </summary>
    public string currentPort = "";
    public int baudRate = 115200;

    public Modal modalPrefab;
    public GameObject modalParent;

    // --------------------------------------------------------
    // FONT UPLOAD
    // --------------------------------------------------------
    public TMP_InputField fontPathInput;
    public TMP_InputField fontNameInput;

    public TMP_InputField fontWidthInput;
    public TMP_InputField fontHeightInput;
    public TMP_InputField fontSizeInput;
    public TMP_InputField fontDataInput;

    /// <summary>
    /// Shared sequence counter for every outgoing packet, images and fonts alike; replies are
    /// matched to requests by this value.
    /// </summary>
    private byte txSeq = 1;

    /// <summary>
    /// Pre-increments, so the first packet after startup carries 2. Zero is skipped on wrap: 255
    /// becomes 0 and is then set to 1.
    /// </summary>
    private byte NextSeq()
    {
        txSeq++;
        if (txSeq == 0) txSeq = 1;          // avoid 0 forever
        return txSeq;
    }

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Does nothing when no port object exists. Each buffer discard has its own try, so a failing
    /// discard still lets Close and Dispose run. Any other error still clears the field, so the
    /// next OpenSerial starts from a new object.
    /// </summary>
    private void CloseSerial()
    {
        try
        {
            if (serial != null)
            {
                if (serial.IsOpen)
                {
                    try { serial.DiscardInBuffer(); } catch {}
                    try { serial.DiscardOutBuffer(); } catch {}
                    serial.Close();
                }
                serial.Dispose();
                serial = null;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("CloseSerial error: " + e.Message);
            serial = null;
        }
    }

    /// <summary>
    /// Returns false instead of throwing when the port cannot be opened, and leaves serial null in
    /// that case.
    /// </summary>
    private bool OpenSerial(string port, int baud)
    {
        CloseSerial();  // always clean first

        try
        {
            serial = new SerialPort(port, baud);
            // These timeouts apply to each read or write call. ReadCOBSFrame reads byte by byte,
            // so a silent device raises TimeoutException after 4 seconds without a byte.
            serial.ReadTimeout = 4000;
            serial.WriteTimeout = 4000;
            serial.DtrEnable = true;
            serial.RtsEnable = true;
            serial.Handshake = Handshake.None;
            serial.NewLine = "\n";

            serial.Open();

            // Short pause after opening, then both buffers are emptied so bytes already queued are
            // not read as the reply to the first command.
            Thread.Sleep(40);
            try { serial.DiscardInBuffer(); } catch {}
            try { serial.DiscardOutBuffer(); } catch {}

            Debug.Log("Connected to " + port);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("OpenSerial failed: " + e.Message);
            CloseSerial();
            return false;
        }
    }

    /// <summary>
    /// Opens the port named by the dropdown's current option, replacing any port already open, and
    /// reports failure in a modal.
    /// </summary>
    public void Connect()
    {
        int selectedIndex = portDropdown.value;
        currentPort = portDropdown.options[selectedIndex].text;

        if (!OpenSerial(currentPort, baudRate))
        {
            ShowModal("Could not open COM port (busy / access denied).");
            return;
        }
    }

    /// <summary>
    /// Keeps an already open port even if the dropdown selection has changed since; only a closed
    /// or missing port is reopened from the current selection.
    /// </summary>
    private bool EnsureConnected()
    {
        if (serial != null && serial.IsOpen) return true;

        int selectedIndex = portDropdown.value;
        currentPort = portDropdown.options[selectedIndex].text;

        return OpenSerial(currentPort, baudRate);
    }

    private void OnDestroy()
    {
        CloseSerial();
    }

    private void OnApplicationQuit()
    {
        CloseSerial();
    }

    /// <summary>
    /// Returns null for a missing or empty dropdown and for the placeholder entry, so callers can
    /// treat null as no device selected.
    /// </summary>
    private string GetDropdownSelectedText(TMP_Dropdown dd)
    {
        if (dd == null || dd.options == null || dd.options.Count == 0) return null;

        string t = dd.options[dd.value].text;

        if (string.IsNullOrEmpty(t) || t == "No device found")
            return null;

        return t;
    }

    /// <summary>
    /// Only the prefix is checked and the check is case-sensitive, so the name must be lowercased
    /// first: 'com3' passes, 'COM3' does not.
    /// </summary>
    public bool IsRealUSBPort(string portNameLower)
    {
        if (string.IsNullOrEmpty(portNameLower))
            return false;

        // Only allow actual COM ports
        return portNameLower.StartsWith("com");
    }

    /// <summary>
    /// Opens a Windows file dialog for .txt files; on a selection the path field, the parsed fields
    /// and the preview are all refreshed from the file.
    /// </summary>
    public void OnChooseImageFile()
    {
        string[] paths = WindowsFileBrowser.OpenFilePanel("Select Image TXT", "", "txt");
        if (paths.Length == 0) return;

        if (paths.Length > 0)
        {
            imagePathInput.text = paths[0];
            ParsedImageFile img = LoadImageTxt(paths[0]);
            LoadImageUI(img);
        }
    }

    /// <summary>
    /// Reads key=value header lines until a line starting with [data]; unknown header lines are
    /// ignored and a repeated key overwrites the earlier value. int.Parse throws FormatException on
    /// a non-numeric width, height or size. After [data], every non-blank trimmed line is kept for
    /// dataText.
    /// </summary>
    public ParsedImageFile LoadImageTxt(string path)
    {
        string[] lines = File.ReadAllLines(path);
        ParsedImageFile img = new ParsedImageFile();

        bool isDataSection = false;
        List<string> dataLines = new List<string>();

        foreach (var raw in lines)
        {
            string line = raw.Trim();
            if (string.IsNullOrEmpty(line)) continue;

            if (!isDataSection)
            {
                if (line.StartsWith("name="))
                    img.name = line.Substring(5).Trim();
                else if (line.StartsWith("width="))
                    img.width = int.Parse(line.Substring(6));
                else if (line.StartsWith("height="))
                    img.height = int.Parse(line.Substring(7));
                else if (line.StartsWith("size="))
                    img.size = int.Parse(line.Substring(5));
                else if (line.StartsWith("[data]"))
                    isDataSection = true;
            }
            else
            {
                dataLines.Add(line);

                // Each line = "N R G"
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only lines with exactly three tokens become pixel bytes, which keeps pixelData a
                // multiple of three. byte.Parse throws on values outside 0 to 255.
                if (parts.Length == 3)
                {
                    img.pixelData.Add(byte.Parse(parts[0])); // Count
                    img.pixelData.Add(byte.Parse(parts[1])); // R
                    img.pixelData.Add(byte.Parse(parts[2])); // G
                }
            }
        }

        img.dataText = string.Join("\n", dataLines);
        return img;
    }

    /// <summary>
    /// Fills the editor fields, then builds the preview from the parsed bytes rather than the text
    /// box, so later edits in the box do not change the preview.
    /// </summary>
    public void LoadImageUI(ParsedImageFile img)
    {
        nameInput.text = img.name;
        widthInput.text = img.width.ToString();
        heightInput.text = img.height.ToString();
        sizeInput.text = img.size.ToString();
        codeInput.text = img.dataText;

        Texture2D tex = BuildPreviewTexture(img);
        previewImage.texture = tex;

        // Fit preview inside the square box
        FitIntoBox(tex);
    }

    /// <summary>
    /// Sends the image in two phases, metadata then data, each as begin, chunks and save. The data
    /// comes from the text box through BuildPixelData, so edits made after loading are what gets
    /// uploaded. Any reply other than DONE, including a timeout, stops the upload with a modal
    /// naming the step. Nothing is resumed: a new attempt starts again at metadata begin with new
    /// sequence numbers.
    /// </summary>
    public void UploadImage()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }

        // ------------------------------------------------------------
        // 1. Build metadata (128 bytes) + IMG meta + image header
        // ------------------------------------------------------------
        string name = nameInput.text;
        // byte.Parse limits width and height to 0..255 and throws on anything else, before any
        // packet is sent.
        byte width = byte.Parse(widthInput.text);
        byte height = byte.Parse(heightInput.text);

        byte[] pixel = BuildPixelData();   // full RLE pixel data
        uint pixelLen = (uint)pixel.Length;

        // Layout: 2 preamble bytes, 32 name bytes, width, height, a 4-byte data length, then 88
        // zero bytes, which adds up to exactly 128.
        byte[] meta = new byte[128];
        int o = 0;

        // META_DATA preamble
        meta[o++] = 0x5A;          // 'Z'
        meta[o++] = 0xA5;

        // name (32 bytes)
        byte[] nameBytes = Encoding.ASCII.GetBytes(name);
        for (int i = 0; i < 32; i++)
            meta[o++] = (i < nameBytes.Length) ? nameBytes[i] : (byte)0;

        meta[o++] = width;
        meta[o++] = height;
        // BitConverter writes in the host byte order, little-endian on x86 and x64, so a 300-byte
        // payload is stored as 2C 01 00 00.
        BitConverter.GetBytes(pixelLen).CopyTo(meta, o); o += 4; // size
        for (int i = 0; i < 88; i++)
            meta[o++] = 0;

        // ------------------------------------------------------------
        // 2. Sequenced upload (match Arduino firmware)
        // ------------------------------------------------------------

        // STEP 1: META_BEGIN
        byte[] lenBytes = BitConverter.GetBytes((ushort)meta.Length);
        byte s1 = NextSeq();
        SendCOBSPacket(s1, CMD_IMG_META_BEGIN, lenBytes);
        var r = WaitForResponse(s1, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
        if (r.Type != ResponseType.Done)
        {
            ShowModal("Failed: IMG_META_BEGIN");
            return;
        }

        // STEP 2: META_CHUNK
        const int CHUNK = 63;
        for (int i = 0; i < meta.Length; i += CHUNK)
        {
            int len = Mathf.Min(CHUNK, meta.Length - i);
            var chunk = new byte[len];
            Array.Copy(meta, i, chunk, 0, len);

            byte s2 = NextSeq();
            SendCOBSPacket(s2, CMD_IMG_META_CHUNK, chunk);
            // RESP_FAIL is listed, but known codes are classified whatever the list holds; a FAIL
            // reply comes back as Fail and ends the upload.
            r = WaitForResponse(s2, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
            if (r.Type != ResponseType.Done)
            {
                ShowModal($"Failed: META_CHUNK @ {i}");
                return;
            }
        }

        // STEP 3: META_SAVE
        byte s3 = NextSeq();
        SendCOBSPacket(s3, CMD_IMG_META_SAVE, Array.Empty<byte>());
        r = WaitForResponse(s3, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
        if (r.Type != ResponseType.Done)
        {
            ShowModal("Failed: IMG_META_SAVE");
            return;
        }

        // ------------------------------------------------------------
        // 3. DATA phase (RLE data)
        // ------------------------------------------------------------

        // STEP 1: DATA_BEGIN (length)
        byte[] lenBytes2 = BitConverter.GetBytes(pixelLen);
        // The data begin payload is the full 4-byte length, unlike the 2-byte length sent in the
        // metadata begin.
        byte s4 = NextSeq();
        SendCOBSPacket(s4, CMD_IMG_DATA_BEGIN, lenBytes2);
        r = WaitForResponse(s4, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
        if (r.Type != ResponseType.Done)
        {
            ShowModal("Failed: IMG_DATA_BEGIN");
            return;
        }

        // STEP 2: DATA_CHUNK
        for (int i = 0; i < pixel.Length; i += CHUNK)
        {
            int len = Mathf.Min(CHUNK, pixel.Length - i);
            var chunk = new byte[len];
            Array.Copy(pixel, i, chunk, 0, len);

            byte s5 = NextSeq();
            SendCOBSPacket(s5, CMD_IMG_DATA_CHUNK, chunk);
            r = WaitForResponse(s5, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
            if (r.Type != ResponseType.Done)
            {
                ShowModal($"Failed: DATA_CHUNK @ {i}");
                return;
            }
        }

        // STEP 3: DATA_SAVE
        byte s6 = NextSeq();
        SendCOBSPacket(s6, CMD_IMG_DATA_SAVE, Array.Empty<byte>());
        r = WaitForResponse(s6, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
        if (r.Type != ResponseType.Done)
        {
            ShowModal("Failed: IMG_DATA_SAVE");
            return;
        }

        ShowModal("Image upload complete!");
    }

    /// <summary>
    /// Rebuilds the run bytes from codeInput rather than from the parsed file. Blank lines and
    /// lines without exactly three tokens are skipped silently. Three-token lines with a non-number
    /// or a value outside 0..255 are logged and skipped, so a bad line shortens the data without
    /// stopping the upload.
    /// </summary>
    public byte[] BuildPixelData()
    {
        List<byte> bytes = new List<byte>();

        foreach (string line in codeInput.text.Split('\n'))
        {
            string t = line.Trim();
            if (t.Length == 0) continue;

            // Format: N R G
            string[] parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3)
            {
                if (byte.TryParse(parts[0], out byte count) &&
                    byte.TryParse(parts[1], out byte R) &&
                    byte.TryParse(parts[2], out byte G))
                {
                    // ---- RGB565 format (3 bytes total) ----
                    bytes.Add(count);  // RLE count
                    bytes.Add(R);      // R
                    bytes.Add(G);      // G
                }
                else
                {
                    Debug.LogWarning("Invalid pixel data: " + t);
                }
            }
        }

        return bytes.ToArray();
    }


    /// <summary>
    /// Expands the runs into width*height pixels, filled row after row from the first decoded
    /// pixel. Runs past the end are cut off, and a count of zero writes nothing. Pixels that no run
    /// reaches keep the default Color32, which is fully transparent black.
    /// </summary>
    public Color32[] DecodeImageRLE(ParsedImageFile img)
    {
        Color32[] outPixels = new Color32[img.width * img.height];
        int outIndex = 0;

        for (int i = 0; i < img.pixelData.Count; i += 3)
        {
            byte count = img.pixelData[i];   // N
            byte highByte = img.pixelData[i + 1];   // R
            byte lowByte = img.pixelData[i + 2];   // G

            // The two colour bytes of a run form one RGB565 value, high byte first: F8 00 gives
            // 0xF800, so red is 31 and green and blue are 0.
            ushort pixel565 = (ushort)((highByte << 8) | lowByte);

            byte r5 = (byte)((pixel565 >> 11) & 0x1F);
            byte g6 = (byte)((pixel565 >> 5) & 0x3F);
            byte b5 = (byte)(pixel565 & 0x1F);

            // Expand to 24-bit RGB for the preview
            r5 = (byte)(r5 * 255 / 31);
            g6 = (byte)(g6 * 255 / 63);
            b5 = (byte)(b5 * 255 / 31);

            for (int j = 0; j < count; j++)
            {
                if (outIndex < outPixels.Length)
                {
                    outPixels[outIndex++] = new Color32(r5, g6, b5, 255);
                }
            }
        }

        return outPixels;
    }


    /// <summary>
    /// Sizes the texture from the header, so the decoded array length always equals w*h and the row
    /// copy below stays in range.
    /// </summary>
    public Texture2D BuildPreviewTexture(ParsedImageFile img)
    {
        Color32[] pixels = DecodeImageRLE(img);

        int w = img.width;
        int h = img.height;

        // 1. Build the texture WITHOUT mipmaps so detail stays crisp
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);

        // 2. Flip vertically at decode time
        Color32[] flipped = new Color32[pixels.Length];

        // Unity textures put row 0 at the bottom, so the first decoded row is written to row h-1
        // to appear at the top. With h=3, source row 0 goes to row 2 and row 2 goes to row 0.
        for (int y = 0; y < h; y++)
        {
            int srcRow = y * w;
            int dstRow = (h - 1 - y) * w;

            for (int x = 0; x < w; x++)
            {
                flipped[dstRow + x] = pixels[srcRow + x];
            }
        }

        // 3. Write pixels into the texture
        tex.SetPixels32(flipped);
        // Apply uploads the pixel array to the GPU; until then the texture does not show the new
        // pixels.
        tex.Apply();

        return tex;
    }

    /// <summary>
    /// Scales the preview to the largest size that keeps the texture's aspect ratio and fits the
    /// box, then zeroes its anchored position. A 160x80 texture in a 200x200 box has aspect 2
    /// against 1, so width limits it and it becomes 200x100; an 80x160 texture becomes 100x200.
    /// </summary>
    public void FitIntoBox(Texture2D tex)
    {
        var img = previewImage.rectTransform;
        var box = previewBox;

        float boxW = box.rect.width;
        float boxH = box.rect.height;

        float texW = tex.width;
        float texH = tex.height;
        float aspect = texW / texH;
        float boxAspect = boxW / boxH;

        float finalW, finalH;

        if (aspect > boxAspect)
        {
            finalW = boxW;
            finalH = boxW / aspect;
        }
        else
        {
            finalH = boxH;
            finalW = boxH * aspect;
        }

        img.sizeDelta = new Vector2(finalW, finalH);
        img.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Uses the same header rules as LoadImageTxt. Each data line is kept in rows as written. For
    /// bytes, anything after // is dropped, the rest is split on commas, and each token starting
    /// with 0b is read as binary. Convert.ToByte throws on a token with non-binary digits or more
    /// than eight bits.
    /// </summary>
    public ParsedFontFile LoadFontTxt(string path)
    {
        string[] lines = File.ReadAllLines(path);
        ParsedFontFile font = new ParsedFontFile();

        bool isDataSection = false;

        foreach (var raw in lines)
        {
            string line = raw.Trim();
            if (string.IsNullOrEmpty(line)) continue;

            if (!isDataSection)
            {
                if (line.StartsWith("name="))
                    font.name = line.Substring(5).Trim();
                else if (line.StartsWith("width="))
                    font.width = int.Parse(line.Substring(6));
                else if (line.StartsWith("height="))
                    font.height = int.Parse(line.Substring(7));
                else if (line.StartsWith("size="))
                    font.size = int.Parse(line.Substring(5));
                else if (line.StartsWith("[data]"))
                    isDataSection = true;
            }
            else
            {
                font.rows.Add(line);

                int c = line.IndexOf("//");
                var tokens = (c >= 0 ? line.Substring(0, c) : line).Split(',', StringSplitOptions.RemoveEmptyEntries);

                foreach (var t in tokens)
                {
                    string clean = t.Trim();
                    if (clean.StartsWith("0b"))
                    {
                        string bits = clean.Substring(2);
                        byte b = Convert.ToByte(bits, 2);
                        font.fontBytes.Add(b);
                    }
                }
            }
        }

        return font;
    }

    /// <summary>
    /// Same flow as OnChooseImageFile, but for font files and the font fields.
    /// </summary>
    public void OnChooseFontFile()
    {
        string[] paths = WindowsFileBrowser.OpenFilePanel("Choose Font TXT", "", "txt");
        if (paths.Length == 0) return;

        if (paths.Length > 0)
        {
            fontPathInput.text = paths[0];
            ParsedFontFile font = LoadFontTxt(paths[0]);
            LoadFontUI(font);
        }
    }

    /// <summary>
    /// Only the text fields are filled; the upload later rebuilds bytes from fontDataInput, so
    /// edits there are what gets sent.
    /// </summary>
    public void LoadFontUI(ParsedFontFile f)
    {
        fontNameInput.text = f.name;
        fontWidthInput.text = f.width.ToString();
        fontHeightInput.text = f.height.ToString();
        fontSizeInput.text = f.size.ToString();

        // Turn ALL rows in ParsedFontFile.rows into a single string
        fontDataInput.text = string.Join("\n", f.rows);
    }

    /// <summary>
    /// Normalises font text to one 8-digit binary string per line. A token of 0b followed by
    /// exactly eight characters is kept without the prefix, and a bare token of eight 0s and 1s is
    /// kept as it is. Running it on its own output therefore gives the same text. For example
    /// '0b00111100, 0b01000010 // A' becomes two lines, 00111100 and 01000010. Anything else, hex
    /// included, is dropped.
    /// </summary>
    public string CleanFontData(string raw)
    {
        var finalBitmask = new List<string>();

        foreach (var rawLine in raw.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0) continue;

            // Remove comments like "// 0x5A"
            int c = line.IndexOf("//");
            if (c >= 0)
                line = line.Substring(0, c).Trim();

            if (line.Length == 0) continue;

            // Split comma-separated tokens
            var tokens = line.Split(',');

            foreach (var t in tokens)
            {
                string s = t.Trim();

                // Need to catch "0b10101010" style
                if (s.StartsWith("0b"))
                {
                    string bits = s.Substring(2);
                    // Only the length is checked after a 0b prefix, so the eight characters may
                    // include digits other than 0 and 1; BuildFontPixelBytesFrom then reads every
                    // character other than '1' as a 0 bit.
                    if (bits.Length == 8)
                        finalBitmask.Add(bits);
                }
                // Or a bare "10101010" line, as OnCleanFontData leaves them
                else if (s.Length == 8 && s.Trim('0', '1').Length == 0)
                    finalBitmask.Add(s);
            }
        }

        return string.Join("\n", finalBitmask);
    }

    /// <summary>
    /// Replaces the text box contents, so comments and non-binary tokens are gone from the box
    /// afterwards.
    /// </summary>
    public void OnCleanFontData()
    {
        string raw = fontDataInput.text;          // Original textbox content
        string cleaned = CleanFontData(raw);      // Clean it in C#
        fontDataInput.text = cleaned;             // Overwrite textbox with cleaned data
    }

    /// <summary>
    /// Same first 40 bytes as the image metadata, then glyph count and bytes per glyph at offsets
    /// 40 and 41, and zeros up to 128. Width, height, glyphs and bytesEach are cast to byte, so 300
    /// glyphs would be stored as 44.
    /// </summary>
    private byte[] BuildFontMetadata(string name, int width, int height,
        int dataSize, int glyphs, int bytesEach)
    {
        byte[] meta = new byte[128];
        int o = 0;

        // 0–1
        meta[o++] = 0x5A;  // 'Z'
        meta[o++] = 0xA5;

        // 2–33 name
        byte[] nameBytes = Encoding.ASCII.GetBytes(name);
        for (int i = 0; i < 32; i++)
            meta[o++] = (i < nameBytes.Length) ? nameBytes[i] : (byte)0;

        // 34–35 width & height
        meta[o++] = (byte)width;
        meta[o++] = (byte)height;

        // 36–39 size
        BitConverter.GetBytes((uint)dataSize).CopyTo(meta, o);
        o += 4;

        // 40–41 glyph_count & bytes_each
        meta[o++] = (byte)glyphs;
        meta[o++] = (byte)bytesEach;

        // rest zero
        while (o < 128) meta[o++] = 0;

        return meta;
    }

    /// <summary>
    /// Packs each 8-character line into one byte, first character as the most significant bit:
    /// 00111100 gives 0x3C. Lines of any other length are logged and skipped.
    /// </summary>
    public byte[] BuildFontPixelBytesFrom(string cleanedText)
    {
        List<byte> out_bytes = new List<byte>();

        foreach (var rawLine in cleanedText.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0) continue;

            if (line.Length != 8)
            {
                Debug.LogWarning("Skipping invalid line: " + line);
                continue;
            }

            byte val = 0;
            for (int i = 0; i < 8; i++)
            {
                val <<= 1;
                if (line[i] == '1') val |= 1;
            }

            out_bytes.Add(val);
        }

        return out_bytes.ToArray();
    }

    /// <summary>
    /// Follows the same seven-step sequence as UploadImage, with the font commands and a 2000 ms
    /// wait per reply. The bytes come from fontDataInput after CleanFontData, and each glyph is
    /// taken to be height bytes, one per row.
    /// </summary>
    public void UploadFont()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }

        // ------------- 1) Build metadata + data -------------

        string name = fontNameInput.text;
        int width = int.Parse(fontWidthInput.text);
        int height = int.Parse(fontHeightInput.text);

        string cleaned = CleanFontData(fontDataInput.text);
        byte[] px = BuildFontPixelBytesFrom(cleaned);

        // Integer division: 760 bytes at height 8 give 95 glyphs. Leftover bytes that do not fill
        // a glyph are not counted but are still sent.
        int glyphs = px.Length / height;
        byte[] meta = BuildFontMetadata(name, width, height, px.Length, glyphs, height);

        // ------------- 2) META_BEGIN -------------
        int metaTotal = 128;
        byte s1 = NextSeq();
        byte[] lenBytes = BitConverter.GetBytes((ushort)metaTotal);
        SendCOBSPacket(s1, CMD_FONT_META_BEGIN, lenBytes);
        // ACK is listed as expected, but only DONE lets the upload continue.
        var r = WaitForResponse(s1, new byte[] { RESP_ACK, RESP_DONE }, 2000);
        if (r.Type != ResponseType.Done)
        {
            ShowModal("Font metadata begin failed.");
            return;
        }

        // ------------- 3) META_CHUNKS -------------
        const int CHUNK = 63;
        for (int i = 0; i < meta.Length; i += CHUNK)
        {
            int len = Math.Min(CHUNK, meta.Length - i);
            byte[] chunk = new byte[len];
            Array.Copy(meta, i, chunk, 0, len);

            s1 = NextSeq();
            SendCOBSPacket(s1, CMD_FONT_META_CHUNK, chunk);
            r = WaitForResponse(s1, new byte[] { RESP_ACK, RESP_DONE }, 2000);
            if (r.Type != ResponseType.Done)
            {
                ShowModal($"Font metadata chunk failed @ {i}");
                return;
            }
        }

        // ------------- 4) META_SAVE -------------
        s1 = NextSeq();
        SendCOBSPacket(s1, CMD_FONT_META_SAVE, Array.Empty<byte>());
        r = WaitForResponse(s1, new byte[] { RESP_ACK, RESP_DONE }, 2000);
        if (r.Type != ResponseType.Done)
        {
            ShowModal("Font metadata save failed.");
            return;
        }

        // ------------- 5) DATA_BEGIN -------------
        ushort pxLen = (ushort)px.Length;
        s1 = NextSeq();
        byte[] pxLenBytes = BitConverter.GetBytes(pxLen);
        SendCOBSPacket(s1, CMD_FONT_DATA_BEGIN, pxLenBytes);
        r = WaitForResponse(s1, new byte[] { RESP_ACK, RESP_DONE }, 2000);
        if (r.Type != ResponseType.Done)
        {
            ShowModal("Font data begin failed.");
            return;
        }

        // ------------- 6) DATA_CHUNKS -------------
        for (int i = 0; i < px.Length; i += CHUNK)
        {
            int len = Math.Min(CHUNK, px.Length - i);
            byte[] chunk = new byte[len];
            Array.Copy(px, i, chunk, 0, len);

            s1 = NextSeq();
            SendCOBSPacket(s1, CMD_FONT_DATA_CHUNK, chunk);
            r = WaitForResponse(s1, new byte[] { RESP_ACK, RESP_DONE }, 2000);
            if (r.Type != ResponseType.Done)
            {
                ShowModal($"Font data chunk failed @ {i}");
                return;
            }
        }

        // ------------- 7) DATA_SAVE -------------
        s1 = NextSeq();
        SendCOBSPacket(s1, CMD_FONT_DATA_SAVE, Array.Empty<byte>());
        r = WaitForResponse(s1, new byte[] { RESP_ACK, RESP_DONE }, 2000);
        if (r.Type != ResponseType.Done)
        {
            ShowModal("Font data save failed.");
            return;
        }

        ShowModal("Font upload complete!");
    }
    /// <summary>
    /// Uses the same packing as BuildFontPixelBytesFrom, but reads codeInput, the image data box,
    /// with no cleaning step.
    /// </summary>
    public byte[] BuildFontPixelBytes()
    {
        List<byte> bytes = new List<byte>();

        foreach (string line in codeInput.text.Split('\n'))
        {
            string t = line.Trim();
            if (t.Length == 0) continue;

            if (t.Length != 8)
            {
                Debug.LogWarning("Skipping invalid line (not 8 bits): " + t);
                continue;
            }

            byte val = 0;

            for (int p = 0; p < 8; p++)
            {
                val = (byte)(val << 1);

                if (t[p] == '1')
                    val |= 1;
            }

            bytes.Add(val);
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Reads one frame laid out as code, sequence and CRC, with the CRC taken over the first two
    /// bytes. The sequence only appears in the message and is not compared. A DONE reply also shows
    /// a success modal. A serial timeout is reported and returns false, while a frame that fails
    /// COBS decoding throws out of this method.
    /// </summary>
    private bool WaitForAck(string stage)
    {
        try
        {
            // Read COBS frame
            byte[] frame = ReadCOBSFrame();

            if (frame.Length < 3)   // CMD + SEQ + CRC minimum
            {
                Debug.LogWarning($"[{stage}] Invalid frame length {frame.Length}");
                return false;
            }

            byte response = frame[0];   // Response code (ACK, DONE, FAIL, etc)
            byte responseSeq = frame[1];       // SEQ from the CHIP
            byte receivedCRC = frame[2];  // Device’s computed CRC

            // Validate CRC
            byte expectedCRC = (byte)ComputeCRC8(frame, 2);
            if (expectedCRC != receivedCRC)
            {
                Debug.LogWarning($"[{stage}] CRC mismatch (got 0x{receivedCRC:X2}, expected 0x{expectedCRC:X2})");
                return false;
            }

            // Process response
            switch (response)
            {
                case RESP_ACK:
                    return true;

                case RESP_DONE:
                    ShowModal("Chip upload was successful!");
                    return true;

                case RESP_FAIL:
                    ShowModal("The device reported a failure.");
                    return false;

                default:
                    ShowModal($"[{stage}] Unexpected response 0x{response:X2} (SEQ={responseSeq})");
                    return false;
            }
        }
        catch (TimeoutException)
        {
            ShowModal("No response received from device.");
            return false;
        }
    }

    /// <summary>
    /// CRC-8 over the first length bytes: polynomial 0x07, initial value 0, most significant bit
    /// first, no final XOR. Both ends must use these parameters for the check byte to match. A
    /// single byte 0x01 gives 0x07.
    /// </summary>
    private int ComputeCRC8(byte[] data, int length)
    {
        int crc = 0;

        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];

            for (int b = 0; b < 8; b++)
            {
                if ((crc & 0x80) != 0)
                    crc = ((crc << 1) ^ 0x07) & 0xFF;
                else
                    crc = (crc << 1) & 0xFF;
            }
        }

        return crc & 0xFF;
    }

    /// <summary>
    /// Reverses COBS. Each code byte counts the bytes that follow before the next zero, and code
    /// 255 means a full block with no zero after it. Returns -1 if a code is 0 or points past the
    /// input. No zero is added after the last block, so 02 11 02 22 decodes to 11 00 22. The output
    /// must hold at least length bytes.
    /// </summary>
    private static int COBS_Decode(byte[] input, int length, byte[] output)
    {
        int read = 0;
        int write = 0;

        while (read < length)
        {
            byte code = input[read++];
            if (code == 0 || read + code - 1 > length) return -1;

            for (int i = 1; i < code; i++)
                output[write++] = input[read++];

            if (code != 255 && read < length)
                output[write++] = 0;
        }

        return write;
    }

    /// <summary>
    /// Replaces every zero so the packet contains none, then appends one 0x00 as the frame
    /// delimiter. code counts the bytes since the last zero plus one and is written back at
    /// codeIndex when the block ends; a block also closes after 254 non-zero bytes. Input 11 00 22
    /// becomes 02 11 02 22 00.
    /// </summary>
    private static int COBS_Encode(byte[] input, int length, byte[] output)
    {
        int read = 0;
        int write = 1;
        int codeIndex = 0;
        byte code = 1;

        while (read < length)
        {
            if (input[read] == 0)
            {
                output[codeIndex] = code;
                codeIndex = write++;
                code = 1;
                read++;
            }
            else
            {
                output[write++] = input[read++];
                code++;
                if (code == 0xFF)
                {
                    output[codeIndex] = code;
                    codeIndex = write++;
                    code = 1;
                }
            }
        }

        output[codeIndex] = code;
        output[write++] = 0x00;
        return write;
    }

    /// <summary>
    /// Reads bytes until the 0x00 delimiter. A zero at the very start gives an empty frame, which
    /// fails decoding and throws. ReadByte throws TimeoutException if no byte arrives within
    /// ReadTimeout.
    /// </summary>
    private byte[] ReadCOBSFrame()
    {
        List<byte> encoded = new List<byte>();

        while (true)
        {
            int b = serial.ReadByte();
            if (b < 0 || b == 0x00) break;
            encoded.Add((byte)b);
        }

        byte[] enc = encoded.ToArray();

        byte[] decoded = new byte[enc.Length];
        int outLen = COBS_Decode(enc, enc.Length, decoded);

        if (outLen <= 0)
            throw new Exception("Invalid COBS frame received");

        byte[] frame = new byte[outLen];
        Array.Copy(decoded, frame, outLen);

        return frame;
    }

    /// <summary>
    /// Builds [cmd][seq][payload][crc], with the CRC over everything before it, COBS-encodes it and
    /// writes it in one call. Returns the sequence number, or 0 when the port cannot be opened; the
    /// upload methods do not check the return and go on to wait for a reply.
    /// </summary>
    public byte SendCOBSPacket(byte seq, byte cmd, byte[] payload)
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return 0;
        }

        if (payload == null) payload = Array.Empty<byte>();

        int rawLen = 1 + 1 + payload.Length + 1;
        byte[] raw = new byte[rawLen];
        int o = 0;

        raw[o++] = cmd;
        raw[o++] = seq;

        Array.Copy(payload, 0, raw, o, payload.Length);
        o += payload.Length;

        byte crc = (byte)ComputeCRC8(raw, o);
        raw[o++] = crc;

        // rawLen + 4 leaves room for the leading code byte and the delimiter. With the 63-byte
        // chunks used here a raw packet is at most 66 bytes, so one code block is enough.
        byte[] cobs = new byte[rawLen + 4];
        int cobsLen = COBS_Encode(raw, rawLen, cobs);

        serial.Write(cobs, 0, cobsLen);
        return seq;
    }

    /// <summary>
    /// Creates a new modal under modalParent for each message. Without a prefab nothing is shown,
    /// but a supplied callback still receives false.
    /// </summary>
    private void ShowModal(string message, bool showCancel = false, Action<bool> onResult = null)
    {
        if (modalPrefab != null)
        {
            Modal m = Instantiate(modalPrefab, modalParent.GetComponent<RectTransform>());
            m.ShowMessage(message, showCancel, onResult);
            return;
        }

        if (onResult != null)
            onResult(false);
    }

    /// <summary>
    /// Outcome classes used by WaitForAckOrDone, kept apart from ResponseType.
    /// </summary>
    public enum AckResult
    {
        Ack,
        Done,
        Retry,
        Fail,
        Unexpected,
        Timeout
    }

    /// <summary>
    /// Reads one frame without checking its sequence number. The CRC is computed over all bytes but
    /// the last and compared with byte 2, so for a three-byte frame the first two bytes are
    /// checked. Only a serial timeout maps to Timeout; a frame that fails COBS decoding throws.
    /// </summary>
    AckResult WaitForAckOrDone(string stage)
    {
        byte[] frame;

        try
        {
            frame = ReadCOBSFrame();
        }
        catch (TimeoutException)
        {
            return AckResult.Timeout;
        }

        if (frame.Length < 3)
            return AckResult.Unexpected;

        byte cmdOrCode = frame[0];
        byte responseSeq = frame[1];
        byte crcRx = frame[2];

        byte crcCalc = (byte)ComputeCRC8(frame, frame.Length - 1);
        if (crcCalc != crcRx)
            return AckResult.Unexpected;

        switch (cmdOrCode)
        {
            case RESP_ACK: return AckResult.Ack;
            case RESP_DONE: return AckResult.Done;
            case RESP_RETRY: return AckResult.Retry;
            case RESP_FAIL: return AckResult.Fail;
            default: return AckResult.Unexpected;
        }
    }

    /// <summary>
    /// Polls for frames until one carries the requested sequence number, then classifies its code.
    /// Frames with another sequence, or shorter than three bytes, are dropped and waiting
    /// continues. The timeout is checked only between frames, and each byte read can block for up
    /// to the port's ReadTimeout, so the call can run past timeoutMs. A frame that fails to decode
    /// ends the wait with Timeout.
    /// </summary>
    public Response WaitForResponse(byte seq, byte[] expectedCodes, int timeoutMs = 3000)
    {
        Stopwatch sw = Stopwatch.StartNew();

        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            // Check if we received any data
            if (serial.BytesToRead > 0)
            {
                byte[] frame;

                try
                {
                    frame = ReadCOBSFrame();
                    // Logs every decoded frame as hex, including frames later dropped for a
                    // sequence mismatch.
                    Debug.Log("RAW RESPONSE: " + BitConverter.ToString(frame));
                }
                catch
                {
                    // Bad frame, give up
                    return new Response
                    {
                        Type = ResponseType.Timeout,
                        Seq = seq,
                        Payload = Array.Empty<byte>()
                    };
                }

                // --- Validate minimal frame (must contain CODE + SEQ + CRC) ---
                if (frame.Length >= 3)
                {
                    byte respCode = frame[0];
                    byte respSeq = frame[1];

                    // Match SEQ
                    if (respSeq != seq)
                    {
                        Thread.Sleep(2);
                        continue;
                    }

                    // Determine ResponseType
                    ResponseType type;
                    switch (respCode)
                    {
                        case RESP_ACK: type = ResponseType.Ack; break;
                        case RESP_DONE: type = ResponseType.Done; break;
                        case RESP_RETRY: type = ResponseType.Retry; break;
                        case RESP_FAIL: type = ResponseType.Fail; break;
                        case RESP_UPLOAD_MODE_OK: type = ResponseType.UploadMode; break;
                        case RESP_UPLOAD_MODE_BAD: type = ResponseType.Fail; break;
                        // Codes outside the known set are skipped unless the caller listed them,
                        // and listed ones return as Unknown; known codes are returned whatever the
                        // list says.
                        default:
                            // Validate against expectedCodes
                            if (Array.Exists(expectedCodes, c => c == respCode) == false)
                                continue; // Wrong response, keep waiting
                            type = ResponseType.Unknown;
                            break;
                    }

                    // Extract payload (everything after CODE + SEQ)
                    int payloadLength = frame.Length - 2; // -2 for CODE + SEQ
                    byte[] payload = new byte[payloadLength];
                    if (payloadLength > 0)
                        Array.Copy(frame, 2, payload, 0, payloadLength);
                    return new Response
                    {
                        Type = type,
                        Seq = respSeq,
                        Payload = payload
                    };
                }
            }
            else
            {
                // Sleeps 1 ms between polls when nothing is buffered.
                Thread.Sleep(1);
            }
        }

        // Timeout
        return new Response
        {
            Type = ResponseType.Timeout,
            Seq = seq,
            Payload = Array.Empty<byte>()
        };
    }

    /// <summary>
    /// Returns true only for DONE, either at once or as the next frame after an ACK or unexpected
    /// frame. Timeout, FAIL and RETRY return false without a second read.
    /// </summary>
    bool WaitForCommandComplete(string stage)
    {
        AckResult r = WaitForAckOrDone(stage);

        if (r == AckResult.Timeout || r == AckResult.Fail)
            return false;

        if (r == AckResult.Retry)
            return false;

        if (r == AckResult.Done)
            return true;

        // Some firmware sends ACK first then DONE
        return WaitForAckOrDone(stage) == AckResult.Done;
    }

}
