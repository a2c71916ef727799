// The player: the host's part that Unity plays for the scripts, on the Unity stand-in in stubs/. It builds the objects
// that the app's scene would hold, wired as the Inspector would wire them, calls Awake, Start, Update and LateUpdate,
// and takes the user's clicks, typing and pointer from standard input, one command to a line. Nothing is drawn:
// `show` prints what the screen shows. Arguments: the port names that the port dropdown offers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Player
{
    /// <summary>
    /// Length in seconds of each simulated frame. Every frame sets Time.unscaledDeltaTime to it,
    /// and wait sleeps (int)(1000/60) = 16 ms between frames.
    /// </summary>
    const float FrameTime = 1f / 60;

    /// <summary>
    /// The scene's top-level objects, in the order that frames, Find and show walk them. Objects
    /// outside this list, such as the modal and list-item templates, get no frames and can't be
    /// named by commands.
    /// </summary>
    public readonly List<GameObject> roots = new List<GameObject>();
    /// <summary>
    /// Components that have already had Start. HashSet.Add is false for one already in, so each
    /// component gets Start once, on the first frame it is live.
    /// </summary>
    readonly HashSet<Component> started = new HashSet<Component>();
    /// <summary>
    /// Components the pointer was inside at the last move, so that each enter is paired with
    /// exactly one exit.
    /// </summary>
    readonly HashSet<Component> hovered = new HashSet<Component>();

    /// <summary>
    /// Each line of standard input is one command, and its output is written as soon as the command
    /// returns. At end of input, OnApplicationQuit goes to the components that are live at that
    /// point.
    /// </summary>
    static void Main(string[] args)
    {
        var player = new Player(args);
        string line;
        while ((line = Console.ReadLine()) != null)
            Console.Write(player.Do(line));
        foreach (Component c in player.Components())
            UnityEngine.Object.SendMessageTo(c, "OnApplicationQuit");
    }

    // ---------------------------
    // The scene
    // ---------------------------
    public Player(string[] ports)
    {
        // The canvas has no parent, so its centred 1280x720 rect at 640,360 spans 0..1280 by
        // 0..720, and screen points equal canvas points. Every UI call below places children from
        // this bottom-left corner.
        GameObject canvas = UI("Canvas", null, 0, 0, 1280, 720, typeof(Canvas));
        var canvasRT = (RectTransform)canvas.transform;
        canvasRT.pivot = new Vector2(0.5f, 0.5f);
        canvasRT.anchoredPosition = new Vector2(640, 360);

        // Only Images starts shown. The other two screens are hidden by their CanvasGroup alone,
        // so they stay active and their components still get every frame.
        GameObject chips = Screen("Chips", canvas, false);
        GameObject fonts = Screen("Fonts", canvas, false);
        GameObject images = Screen("Images", canvas, true);

        // The switcher is a zero-size object; its three buttons sit in a row along the top, 130
        // apart.
        var screens = UI("Screens", canvas, 0, 0, 0, 0, typeof(SwitchScreens)).GetComponent<SwitchScreens>();
        screens.chips = chips;
        screens.fonts = fonts;
        screens.images = images;
        ButtonAt("OpenChips", screens.gameObject, 20, 680, screens.OpenChips, "Chip code");
        ButtonAt("OpenFonts", screens.gameObject, 150, 680, screens.OpenFonts, "Fonts");
        ButtonAt("OpenImages", screens.gameObject, 280, 680, screens.OpenImages, "Images");

        // Images and fonts, with the uploader
        var up = new GameObject("Uploader").AddComponent<ImageUpload>();
        up.imagePathInput = Field<TMP_InputField>("ImagePath", images, 20, 620, 400);
        up.nameInput = Field<TMP_InputField>("Name", images, 20, 580);
        up.widthInput = Field<TMP_InputField>("Width", images, 20, 540);
        up.heightInput = Field<TMP_InputField>("Height", images, 20, 500);
        up.sizeInput = Field<TMP_InputField>("Size", images, 20, 460);
        up.codeInput = Field<TMP_InputField>("Data", images, 20, 40, 400, 400);
        up.previewBox = (RectTransform)UI("PreviewBox", images, 460, 200, 256, 256).transform;
        up.previewImage = Centered(UI("Preview", up.previewBox.gameObject, 0, 0, 256, 256, typeof(RawImage))).GetComponent<RawImage>();
        up.portDropdown = UI("Ports", images, 760, 620, 200, 30, typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
        // One option for each command-line argument, in order. With no arguments the dropdown is
        // empty and show prints it as <>.
        up.portDropdown.options.AddRange(ports.Select(p => new TMP_Dropdown.OptionData(p)));
        ButtonAt("ChooseImage", images, 440, 620, up.OnChooseImageFile, "Choose an image .txt");
        ButtonAt("Connect", images, 980, 620, up.Connect, "Connect to the chip");
        ButtonAt("UploadImage", images, 980, 580, up.UploadImage, "Upload the image");

        up.fontPathInput = Field<TMP_InputField>("FontPath", fonts, 20, 620, 400);
        up.fontNameInput = Field<TMP_InputField>("FontName", fonts, 20, 580);
        up.fontWidthInput = Field<TMP_InputField>("FontWidth", fonts, 20, 540);
        up.fontHeightInput = Field<TMP_InputField>("FontHeight", fonts, 20, 500);
        up.fontSizeInput = Field<TMP_InputField>("FontSize", fonts, 20, 460);
        up.fontDataInput = Field<TMP_InputField>("FontData", fonts, 20, 40, 400, 400);
        ButtonAt("ChooseFont", fonts, 440, 620, up.OnChooseFontFile);
        ButtonAt("CleanFont", fonts, 440, 580, up.OnCleanFontData);
        ButtonAt("UploadFont", fonts, 440, 540, up.UploadFont);

        // The modal prefab, kept out of the canvas
        var modal = Centered(UI("Modal", null, 0, 0, 400, 200, typeof(Modal))).GetComponent<Modal>();
        modal.MSG = UI("MSG", modal.gameObject, 20, 80, 360, 100, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        // No listener is attached here, so OK and Cancel do nothing until other code adds one.
        modal.okButton = ButtonAt("OK", modal.gameObject, 20, 20, null);
        modal.cancelButton = ButtonAt("Cancel", modal.gameObject, 260, 20, null);
        up.modalPrefab = modal;
        up.modalParent = canvas;

        // Chip code
        var code = Field<TMP_InputField>("Code", chips, 20, 40, 400, 620);
        var codeView = Field<RichDisplayInputField>("CodeView", chips, 440, 40, 400, 620);
        var mirror = codeView.gameObject.AddComponent<MirrorInputToInputField>();
        mirror.source = code;
        mirror.target = codeView;
        var scroll = codeView.gameObject.AddComponent<SyncTMPInputFieldScroll>();
        scroll.source = code;
        scroll.display = codeView;
        var codeText = UI("CodeText", chips, 860, 360, 400, 300, typeof(TextMeshProUGUI), typeof(MirrorInputToText));
        codeText.GetComponent<MirrorInputToText>().source = code;
        codeText.GetComponent<MirrorInputToText>().target = codeText.GetComponent<TMP_Text>();

        // Centred in the canvas at the same size, so the menu canvas covers the same 0..1280 by
        // 0..720 area.
        GameObject menuCanvas = Centered(UI("Menu", canvas, 0, 0, 1280, 720, typeof(Canvas)));
        var menuPanel = UI("MenuPanel", menuCanvas, 0, 0, 120, 160);
        // Pivot at the top left on the centre anchor puts the panel's top-left corner at the
        // screen centre, so it spans 640..760 by 200..360. Its four buttons stack downward from
        // the top.
        Centered(menuPanel).GetComponent<RectTransform>().pivot = new Vector2(0, 1);
        var menu = code.gameObject.AddComponent<TMP_ContextMenu>();
        menu.input = code;
        menu.menuCanvas = menuCanvas.GetComponent<Canvas>();
        menu.menuPanel = (RectTransform)menuPanel.transform;
        ButtonAt("Copy", menuPanel, 0, 120, menu.OnCopy);
        ButtonAt("Cut", menuPanel, 0, 80, menu.OnCut);
        ButtonAt("Paste", menuPanel, 0, 40, menu.OnPaste);
        ButtonAt("SelectAll", menuPanel, 0, 0, menu.OnSelectAll);

        var op = UI("OpPanel", chips, 860, 40, 400, 260, typeof(SendOpcode)).GetComponent<SendOpcode>();
        op.opPanel = op.gameObject;
        op.CodeInput = code;
        op.arg1 = Field<TMP_InputField>("Arg1", op.gameObject, 10, 210, 120);
        op.arg2 = Field<TMP_InputField>("Arg2", op.gameObject, 140, 210, 120);
        op.arg3 = Field<TMP_InputField>("Arg3", op.gameObject, 270, 210, 120);
        op.tog1 = UI("Reg1", op.gameObject, 10, 170, 120, 30, typeof(Toggle)).GetComponent<Toggle>();
        op.tog2 = UI("Reg2", op.gameObject, 140, 170, 120, 30, typeof(Toggle)).GetComponent<Toggle>();
        op.tog3 = UI("Reg3", op.gameObject, 270, 170, 120, 30, typeof(Toggle)).GetComponent<Toggle>();
        op.arg_panel = UI("ArgsPanel", op.gameObject, 10, 130, 120, 30, typeof(args_panel)).GetComponent<args_panel>();
        // Opcode strings are set on the two panels as the Inspector would set them.
        op.arg_panel.OpcodeStr = "MOV";
        op.func_panel = UI("FuncsPanel", op.gameObject, 140, 130, 120, 30, typeof(funcs_panel)).GetComponent<funcs_panel>();
        op.func_panel.OpcodeStr = "FUNC";
        ButtonAt("AddOpcode", op.gameObject, 10, 10, op.AddOpcode);
        ButtonAt("AddOpcodeFunc", op.gameObject, 140, 10, op.AddOpcodeFunc);
        ButtonAt("AddOpcodeEndFunc", op.gameObject, 270, 10, op.AddOpcodeEndFunc);
        // The panel is inactive from the start, so it and everything under it miss the Awake pass
        // below and every frame, and show leaves them out. This lasts until the Opcodes button
        // activates it; Start then reaches them on the frame that follows the click.
        op.gameObject.SetActive(false);
        ButtonAt("Opcodes", chips, 860, 310, () => op.gameObject.SetActive(true), "Add an opcode");

        // Files, with the item prefab kept out of the canvas
        var files = UI("Files", images, 760, 40, 300, 400, typeof(ListBox)).GetComponent<ListBox>();
        files.contentParent = (RectTransform)UI("FilesContent", files.gameObject, 0, 0, 300, 400).transform;
        // Another template outside roots: an item made of a Check image and a Label.
        files.listItemPrefab = UI("Item", null, 0, 0, 300, 30, typeof(ListBoxItem), typeof(Button));
        // Disabled, so a fresh item's check prints no "(checked)" in show.
        UI("Check", files.listItemPrefab, 0, 0, 30, 30, typeof(Image)).GetComponent<Image>().enabled = false;
        UI("Label", files.listItemPrefab, 40, 0, 260, 30, typeof(TextMeshProUGUI));

        // Tooltip
        var tooltip = new GameObject("Tooltip").AddComponent<TooltipManager>();
        // Centred in the canvas, so the box and its text sit around the screen centre until moved.
        tooltip.tooltipRoot = (RectTransform)Centered(UI("TooltipBox", canvas, 0, 0, 200, 40)).transform;
        tooltip.tooltipText = UI("TooltipText", tooltip.tooltipRoot.gameObject, 0, 0, 200, 40, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        tooltip.canvas = canvas.GetComponent<Canvas>();

        var serial = new GameObject("Serial", typeof(SerialPortManager));
        // Order matters here: Find returns the last match in this order, and frames and show go
        // through the canvas first.
        roots.AddRange(new[] { canvas, up.gameObject, tooltip.gameObject, serial });

        // Scene loaded: Awake on every component, then the first frame
        foreach (Component c in Components().ToList())
            UnityEngine.Object.SendMessageTo(c, "Awake");
        // The first frame, which gives every live component Start, then Update and LateUpdate.
        Frame(FrameTime);
    }

    /// <summary>
    /// RectTransform is always put first so that it becomes the object's transform. Anchors and
    /// pivot at the bottom left make x, y the bottom-left corner in the parent's space. For
    /// example, a 120x30 button at 20, 680 in the canvas covers 20..140 by 680..710 on screen.
    /// </summary>
    static GameObject UI(string name, GameObject parent, float x, float y, float w, float h, params Type[] types)
    {
        var g = new GameObject(name, types.Prepend(typeof(RectTransform)).ToArray());
        var rt = (RectTransform)g.transform;
        // A null parent leaves the object a root.
        rt.SetParent(parent?.transform, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;   // x, y from the parent's bottom left
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return g;
    }

    /// <summary>
    /// Moves anchors and pivot to the centre, so the anchoredPosition left by UI (0, 0) puts the
    /// object's centre on its parent's centre.
    /// </summary>
    static GameObject Centered(GameObject g)
    {
        var rt = (RectTransform)g.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        return g;
    }

    /// <summary>
    /// A screen-sized page. The shown flag controls only the CanvasGroup's alpha, interactable and
    /// blocksRaycasts, never whether the object is active.
    /// </summary>
    static GameObject Screen(string name, GameObject canvas, bool shown)
    {
        GameObject g = UI(name, canvas, 0, 0, 1280, 720, typeof(CanvasGroup));
        var group = g.GetComponent<CanvasGroup>();
        group.alpha = shown ? 1 : 0;
        group.interactable = group.blocksRaycasts = shown;
        return g;
    }

    /// <summary>
    /// Builds the field plus a viewport and a text child of the same size. The text child is the
    /// textComponent that the field's text is written to.
    /// </summary>
    static T Field<T>(string name, GameObject parent, float x, float y, float w = 200, float h = 30) where T : TMP_InputField
    {
        var field = UI(name, parent, x, y, w, h, typeof(T)).GetComponent<T>();
        field.textViewport = (RectTransform)UI("Viewport", field.gameObject, 0, 0, w, h).transform;
        field.textComponent = UI("Text", field.textViewport.gameObject, 0, 0, w, h, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        return field;
    }

    /// <summary>
    /// Every button is 120x30. A null onClick leaves it with no listener, and a tooltip adds a
    /// TooltipTrigger holding that text.
    /// </summary>
    static Button ButtonAt(string name, GameObject parent, float x, float y, UnityAction onClick, string tooltip = null)
    {
        var button = UI(name, parent, x, y, 120, 30, typeof(Button)).GetComponent<Button>();
        if (onClick != null) button.onClick.AddListener(onClick);
        if (tooltip != null) button.gameObject.AddComponent<TooltipTrigger>().tooltipText = tooltip;
        return button;
    }

    // ---------------------------
    // The frames
    // ---------------------------
    IEnumerable<Component> Components()
    {
        return roots.SelectMany(r => r.Hierarchy()).Where(g => g.activeInHierarchy)
            .SelectMany(g => g.GetComponents<Component>()).Where(c => !(c is Behaviour b) || b.enabled);
    }

    void Frame(float deltaTime)
    {
        Time.unscaledDeltaTime = deltaTime;
        List<Component> live = Components().ToList();
        // ToList runs started.Add over the whole list before any Start is sent, and only the
        // components newly added get Start.
        foreach (Component c in live.Where(started.Add).ToList())
            UnityEngine.Object.SendMessageTo(c, "Start");
        // Update and LateUpdate go to the list taken before Start, so anything created or enabled
        // during this frame waits for the next one.
        foreach (Component c in live) UnityEngine.Object.SendMessageTo(c, "Update");
        foreach (Component c in live) UnityEngine.Object.SendMessageTo(c, "LateUpdate");
        // The pressed button and key are cleared after one frame, so GetMouseButtonDown and
        // GetKeyDown see them exactly once; the mouse position is kept.
        Input.mouseButtonPressed = -1;
        Input.keyPressed = KeyCode.None;
    }

    // ---------------------------
    // The commands
    // ---------------------------
    public string Do(string line)
    {
        // Splits on single spaces. A blank line gives the single word "", and a missing argument
        // raises an index error that becomes an error line.
        string[] words = line.Trim().Split(' ');
        var output = new StringBuilder();
        try
        {
            switch (words[0])
            {
                // Invokes the listeners directly, whether or not the button's screen is hidden or
                // its object inactive.
                case "click": Find(words[1]).GetComponent<Button>().onClick.Invoke(); break;
                // Takes "set Obj value" or "set Obj.Member value"; the rest of the line, re-joined
                // with single spaces, is the value.
                case "set": Set(words[1], string.Join(" ", words.Skip(2))); break;
                case "mouse":
                    // The press lasts only for the frame that ends this command.
                    Input.mouseButtonPressed = int.Parse(words[1]);
                    Input.mousePosition = new Vector3(Number(words[2]), Number(words[3]));
                    break;
                case "key": Input.keyPressed = (KeyCode)Enum.Parse(typeof(KeyCode), words[1]); break;
                case "move": Move(new Vector3(Number(words[1]), Number(words[2]))); break;
                // Runs frames in real time until the given seconds pass. For example, wait 0.1
                // runs six or seven frames of 16 ms sleeps; wait 0 runs none here.
                case "wait":
                    for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < Number(words[1]);)
                    {
                        Thread.Sleep((int)(FrameTime * 1000));
                        Frame(FrameTime);
                    }
                    break;
                case "show": foreach (GameObject r in roots) Show(r, 0, output); break;
                case "": break;
                // Any other word is treated as "Obj.Method arg ..." and handled by Call, whose
                // printed result joins the output.
                default: output.Append(Call(words[0], words.Skip(1).ToArray())); break;
            }
            // One more frame runs after each command that didn't throw, so every such command,
            // blank lines included, advances time by one frame.
            Frame(FrameTime);
        }
        catch (Exception e)
        {
            // Exceptions from a method called through reflection arrive wrapped in
            // TargetInvocationException, so the inner one's message is printed instead. Output
            // appended before the failure is kept.
            output.AppendLine("error: " + (e is TargetInvocationException ? e.InnerException : e).Message);
        }
        return output.ToString();
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same under any locale.
    /// </summary>
    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    public GameObject Find(string name)
    {
        // Searches every object under roots, inactive ones too. With duplicate names, such as the
        // Text child every field has, only the one met last in depth-first order is found.
        return roots.SelectMany(r => r.Hierarchy()).LastOrDefault(g => g.name == name)
            ?? throw new ArgumentException("no object named " + name);
    }

    void Set(string target, string value)
    {
        string[] parts = target.Split('.');
        GameObject g = Find(parts[0]);
        // With a member name, the first component that has a public member of that name gets it,
        // converted by Convert.ChangeType; First throws if no component has it. A bare name sets
        // the object by kind. An input field takes the value through its text setter, with each
        // literal \n turned into a newline, so onValueChanged fires. A toggle is on only for "on".
        // Anything else must be a dropdown, which takes an option index.
        if (parts.Length == 2)
        {
            Component c = g.GetComponents<Component>().First(x => x.GetType().GetMember(parts[1]).Length > 0);
            MemberInfo m = c.GetType().GetMember(parts[1])[0];
            if (m is FieldInfo f) f.SetValue(c, Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
            else ((PropertyInfo)m).SetValue(c, Convert.ChangeType(value, ((PropertyInfo)m).PropertyType, CultureInfo.InvariantCulture));
        }
        else if (g.GetComponent<TMP_InputField>() is TMP_InputField field) field.text = value.Replace("\\n", "\n");
        else if (g.GetComponent<Toggle>() is Toggle toggle) toggle.isOn = value == "on";
        else g.GetComponent<TMP_Dropdown>().value = int.Parse(value);
    }

    /// <summary>
    /// Tries components in order and uses the first public method with that name and argument
    /// count, converting each argument to its parameter's type. For example, "Screens.OpenFonts"
    /// calls SwitchScreens.OpenFonts and prints nothing, as it returns void. Other results print
    /// followed by a newline, and null prints as "null".
    /// </summary>
    string Call(string target, string[] args)
    {
        string[] parts = target.Split('.');
        foreach (Component c in Find(parts[0]).GetComponents<Component>())
        {
            MethodInfo m = c.GetType().GetMethods().FirstOrDefault(x => x.Name == parts[1] && x.GetParameters().Length == args.Length);
            if (m == null) continue;
            object[] values = m.GetParameters().Select((p, i) => Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            object result = m.Invoke(c, values);
            return m.ReturnType == typeof(void) ? "" : (result ?? "null") + "\n";
        }
        // Reached when no component has a matching method. A command word without a dot fails
        // earlier, on parts[1], so an unknown command such as foo also becomes an error line.
        throw new ArgumentException("no method " + target);
    }

    // The pointer moved: enter and exit events for the handlers whose rectangle it entered or left.
    void Move(Vector3 position)
    {
        // Kept after the frame, unlike button presses.
        Input.mousePosition = position;
        foreach (Component c in Components().Where(x => x is IPointerEnterHandler || x is IPointerExitHandler).ToList())
        {
            // Hit test with the overlay geometry: the component's rect placed at its world
            // position.
            bool inside = RectTransformUtility.RectangleContainsScreenPoint((RectTransform)c.transform, position, null);
            // Add is true only on entering and Remove only on leaving, so staying inside or
            // staying outside sends nothing. Each handler gets a fresh, empty PointerEventData.
            if (inside && hovered.Add(c)) (c as IPointerEnterHandler)?.OnPointerEnter(new PointerEventData());
            else if (!inside && hovered.Remove(c)) (c as IPointerExitHandler)?.OnPointerExit(new PointerEventData());
        }
    }

    // What the screen shows: the active objects as a tree, with where they are and what they hold.
    static void Show(GameObject g, int depth, StringBuilder output)
    {
        // Inactive objects, and everything below them, are left out.
        if (!g.activeSelf) return;
        output.Append(' ', depth * 2).Append(g.name);
        // Zero-width rects, such as the one for Screens, print no box.
        if (g.transform is RectTransform rt && rt.rect.width > 0)
        {
            // The bottom-left corner in screen space. For the canvas, (640, 360) plus (-640, -360)
            // gives [0,0 1280x720].
            Vector2 min = (Vector2)rt.position + new Vector2(rt.rect.x, rt.rect.y);
            output.Append($" [{min.x},{min.y} {rt.rect.width}x{rt.rect.height}]");
        }
        foreach (Component c in g.GetComponents<Component>())
        {
            // Each component prints at most one value, the first matching check winning. An input
            // field shows its own text, and its children are skipped below so the label isn't
            // printed a second time.
            if (c is TMP_InputField f) output.Append(" \"" + f.text.Replace("\n", "\\n") + "\"");
            else if (c is TMP_Text t) output.Append(" \"" + t.text.Replace("\n", "\\n") + "\"");
            else if (c is Toggle toggle) output.Append(toggle.isOn ? " on" : " off");
            else if (c is TMP_Dropdown d) output.Append(d.options.Count > 0 ? " <" + d.options[d.value].text + ">" : " <>");
            else if (c is CanvasGroup group) output.Append(" alpha " + group.alpha);
            else if (c is RawImage image && image.texture) output.Append($" texture {image.texture.width}x{image.texture.height}");
            else if (c is Image check && check.enabled) output.Append(" (checked)");
        }
        output.AppendLine();
        // Children of input fields are skipped, because their Viewport and Text only repeat the
        // field's text.
        if (!g.GetComponent<TMP_InputField>())
            foreach (Transform child in g.transform)
                Show(child.gameObject, depth + 1, output);
    }
}
