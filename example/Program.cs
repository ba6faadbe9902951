// The start of Tiny Planet Pro. It plays the host's part: it builds in code the scene that Unity would load, runs
// the frames, and turns typed lines into presses, slider moves and drags, printing one screen line after each.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Scripts.Core.Tools.UIShapes;

/// <summary>
/// Holds the scene for the whole run: Build fills it, Do feeds it one typed line, Run plays frames
/// and ScreenLine reports it. The manager and graph are kept here so the tests can reach them after
/// Build.
/// </summary>
public static class Scene {
    public const int Width = 1280, Height = 720;
    public static TinyPlanetManager manager;
    public static Graph graph;

    /// <summary>
    /// Makes a GameObject whose RectTransform spans (x0, y0)-(x1, y1) from its parent's bottom-left
    /// corner; with the all-zero defaults the rectangle stays empty until something else sets its
    /// offsets.
    /// </summary>
    static GameObject UI(string name, Transform parent, float x0 = 0, float y0 = 0, float x1 = 0, float y1 = 0) {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        // A null parent leaves the object outside every root, so Player never shows it or runs its
        // behaviours; the GraphPin and Circle templates rely on this.
        rt.SetParent(parent);
        rt.offsetMin = new Vector2(x0, y0);
        rt.offsetMax = new Vector2(x1, y1);
        return rt.gameObject;
    }

    static Button MakeButton(string name, Transform parent, Action click) {
        var button = UI(name, parent).AddComponent<Button>();
        button.onClick = click;
        return button;
    }

    static Slider MakeSlider(string name, Transform parent, float min, float max, float value, Action changed) {
        var slider = UI(name, parent).AddComponent<Slider>();
        slider.minValue = min;
        slider.maxValue = max;
        // Only ranges wider than 0 to 1 snap to whole numbers: Repeat (1 to 6) and Shape (3 to 9)
        // do, while Zoom, Rotate and ShapeMagnitude don't.
        slider.wholeNumbers = max > 1;
        // The value is set before the callback is attached, so building a slider calls nothing in
        // the manager.
        slider.value = value;
        slider.onValueChanged = changed;
        return slider;
    }

    static Text MakeText(string name, Transform parent, string text) {
        var t = UI(name, parent).AddComponent<Text>();
        t.text = text;
        return t;
    }

    // the graph stands at (40, 160)-(840, 560) of the screen; the picture is placed by the manager
    public static void Build() {
        // Ends any previous scene first, with its OnDisable and OnDestroy calls, so Build can run
        // again, as each test does.
        Player.Unload();
        var panel = (RectTransform)UI("Panel", null, 0, 0, Width, Height).transform;
        Player.roots.Add(panel.gameObject);

        var target = UI("Picture", panel).AddComponent<RawImage>();
        var targetImage = target.gameObject.AddComponent<TargetImage>();
        targetImage.dragIcon = (RectTransform)UI("MoveIcon", target.transform).transform;
        targetImage.dragIcon.gameObject.AddComponent<ScaleWithParent>().scale = new Vector2(0.1f, 0.1f);

        graph = UI("Graph", panel, 40, 160, 840, 560).AddComponent<Graph>();
        // Children of the graph are placed from its corner: VisibleMax is a zero-width strip 400
        // high, and Line fills the whole 800 by 400.
        var visibleMax = (RectTransform)UI("VisibleMax", graph.transform, 0, 0, 0, 400).transform;
        graph.line = (RectTransform)UI("Line", graph.transform, 0, 0, 800, 400).transform;
        graph.line.gameObject.AddComponent<UILine>();
        // These two templates have no parent and belong to no root; Object.Instantiate copies
        // them, and each copy's name has (Clone) appended.
        graph.prefabGraphPin = UI("GraphPin", null).transform;
        graph.prefabGraphPin.gameObject.AddComponent<Image>();
        var circle = UI("Circle", null);
        circle.AddComponent<UICircleBorder>();
        circle.AddComponent<ScaleWithParent>();

        var sphere = new GameObject("Sphere");
        Player.roots.Add(sphere);
        var rotator = sphere.AddComponent<SphereRotator>();
        sphere.AddComponent<Renderer>();

        var managerObject = new GameObject("Manager");
        Player.roots.Add(managerObject);
        // One manager serves the graph, the picture's drag handler and the sphere's rotator, and
        // holds references to every part made here.
        var m = manager = managerObject.AddComponent<TinyPlanetManager>();
        managerObject.AddComponent<AudioSource>();
        graph.manager = targetImage.manager = rotator.manager = m;
        // The sphere's material is given this same Texture2D object.
        m.texSrc = new Texture2D(1024, 512, TextureFormat.RGB24, false);
        sphere.GetComponent<Renderer>().material.mainTexture = m.texSrc;
        m.target = target;
        m.targetRect = (RectTransform)target.transform;
        m.moveIcon = targetImage.dragIcon;
        m.panel = panel;
        m.graph = (RectTransform)graph.transform;
        m.panelVisibleMax = visibleMax;
        m.graphPinPrefab = graph.prefabGraphPin;
        m.circlePrefab = circle.transform;
        m.sphereOrient = sphere.transform;
        m.animCurve = new AnimationCurve();

        // ScreenLine lists shown buttons in the order they are made here, which gives the
        // main-screen order the tests expect; which of them are shown is up to the manager.
        m.buttonOpen = MakeButton("Open", panel, m.OnButtonOpen);
        m.buttonBack = MakeButton("Back", panel, m.OnButtonBack);
        m.buttonOrient = MakeButton("Orient", panel, m.OnButtonOrient);
        m.buttonGraph = MakeButton("Graph", panel, m.OnButtonGraph);
        m.buttonZoom = MakeButton("Zoom", panel, m.OnButtonZoom);
        m.buttonRotate = MakeButton("Rotate", panel, m.OnButtonRotate);
        m.buttonRepeat = MakeButton("Repeat", panel, m.OnButtonRepeat);
        m.buttonShape = MakeButton("Shape", panel, m.OnButtonShape);
        m.buttonCenter = MakeButton("Center", panel, m.OnButtonCenter);
        m.buttonSave = MakeButton("Save", panel, m.OnButtonSave);
        m.buttonHelp = MakeButton("Help", panel, m.OnButtonHelp);

        m.sliderZoom = MakeSlider("Zoom", panel, 0, 1, 0, m.OnSliderZoom);
        m.sliderRotate = MakeSlider("Rotate", panel, 0, 1, 0, m.OnSliderRotate);
        m.sliderRepeat = MakeSlider("Repeat", panel, 1, 6, 1, m.OnSliderRepeat);
        // Shape starts at its maximum, 9, and ShapeMagnitude shares its handler, so either slider
        // leads to the same call.
        m.sliderShape = MakeSlider("Shape", panel, 3, 9, 9, m.OnSliderShape);
        m.sliderShapeMagnitude = MakeSlider("ShapeMagnitude", panel, 0, 1, 0, m.OnSliderShape);

        m.panelHelp = (RectTransform)UI("HelpPanel", panel).transform;
        m.textHelpOrient = MakeText("HelpOrient", m.panelHelp, "Drag anywhere to turn the sphere; the planet follows.");
        m.textHelpGraph = MakeText("HelpGraph", m.panelHelp, "Drag a pin to bend the curve, press a segment to add a pin, drop a pin on its neighbour to merge them.");
        m.textProcessing = MakeText("Processing", panel, "Processing");
        m.textProcessing.gameObject.SetActive(false);
        m.progressBar = (RectTransform)UI("ProgressBar", panel, 0, 0, 10, Height).transform;
        m.screenFade = UI("ScreenFade", panel, 0, 0, Width, Height).AddComponent<Image>();
        m.screenFade.gameObject.SetActive(false);
    }

    /// <summary>
    /// Finds the first shown object with this name that has a T; Zoom, Rotate, Repeat and Shape
    /// each name both a button and a slider, so T picks one. A hidden or unknown name gives null.
    /// </summary>
    static T Shown<T>(string name) => Player.Shown().Where(g => g.name == name).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);

    // click NAME, slider NAME VALUE, or drag X0 Y0 X1 Y1
    public static void Do(string line) {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // n[k] is the word after the command at position k as a number, or NaN when it does not
        // parse; the invariant culture makes 0.3 read the same in any locale. For slider only n[1]
        // matters, since n[0] is the name.
        float[] n = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
        if (words.Length == 2 && words[0] == "click") {
            // A hidden or unknown button is passed over without the not-understood message.
            Shown<Button>(words[1])?.onClick();
        } else if (words.Length == 3 && words[0] == "slider" && !float.IsNaN(n[1])) {
            Slider slider = Shown<Slider>(words[1]);
            if (slider) {
                // The slider clamps and, if whole-numbered, rounds: slider Repeat 3.6 gives 4,
                // slider Repeat 9 gives 6, and a value equal to the current one calls nothing.
                slider.value = n[1];
            }
        } else if (words.Length == 5 && words[0] == "drag" && !n.Any(float.IsNaN)) {
            // A drag is a press, one frame at the start point, the pointer moved, one more frame,
            // then the release; behaviours see the move only through Input.mousePosition during
            // the second frame's Update.
            Player.Press(new Vector2(n[0], n[1]));
            Player.Frame();
            Input.mousePosition = new Vector3(n[2], n[3], 0);
            Player.Frame();
            Player.Release();
        } else {
            Console.WriteLine("not understood: " + line);
        }
    }

    // about half a second of frames, and on while a coroutine runs
    public static void Run() {
        // Fifteen frames of 1/30 s make the half second; a coroutine that never finishes keeps
        // this loop going.
        for (int i = 0; i < 15 || Player.Busy; ++i) {
            Player.Frame();
        }
    }

    // the shown buttons, the shown sliders with their values, and a shown text
    public static string ScreenLine() => string.Join(" ", Player.Shown().Select(g =>
        g.GetComponent<Button>() ? g.name
        : g.GetComponent<Slider>() is Slider s && s ? g.name + "=" + s.value.ToString(CultureInfo.InvariantCulture)
        : g.GetComponent<Text>() is Text t && t ? "\"" + t.text + "\"" : null).Where(w => w != null));
}

public static class Program {
    /// <summary>
    /// Prints one screen line after Build and one after each input line, and at end of input calls
    /// Unload so behaviours still get OnDisable and OnDestroy.
    /// </summary>
    public static void Main() {
        Scene.Build();
        Scene.Run();
        Console.WriteLine(Scene.ScreenLine());
        // NativeToolkit.PickImage reads the same standard input, so whenever the picker is called
        // it takes the next typed line as the image path instead of a command.
        for (string line; (line = Console.ReadLine()) != null;) {
            Scene.Do(line);
            Scene.Run();
            Console.WriteLine(Scene.ScreenLine());
        }
        Player.Unload();
    }
}
