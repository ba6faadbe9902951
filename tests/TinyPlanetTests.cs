/*
 * xUnit tests that build a fresh scene for each test and drive it with the same typed lines
 * Program reads. They check the screen line, fields of the manager's parts and the saved picture.
 * Pictures come in through Console.SetIn, whose line NativeToolkit.PickImage reads as the file
 * path. They go out through Save, which catches the path SaveImage reports and decodes the JPEG
 * top row first. Parallel runs are off because the scene, Player and standard input are shared
 * static state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TinyPlanetTests {
    const string MainButtons = "Open Orient Graph Zoom Rotate Repeat Shape Center Save";
    /// <summary>
    /// Written once into the working folder at 1200 by 600 and shared by every test.
    /// </summary>
    static readonly string Panorama = MakePanorama(1200, 600);

    // blue sky above, green ground below, over 1024 pixels wide
    static string MakePanorama(int width, int height) {
        // i/3/width is the row counted from the top, as PNG stores it, so the top 300 rows are
        // blue (0, 0, 255) and the rest green (0, 255, 0).
        byte[] data = Enumerable.Range(0, 3 * width * height).Select(i => (byte)(i / 3 / width < height / 2 ? new[] { 0, 0, 255 }[i % 3] : new[] { 0, 255, 0 }[i % 3])).ToArray();
        string path = Path.GetFullPath("panorama.png");
        using (FileStream file = File.Create(path)) {
            new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, file);
        }
        return path;
    }

    /// <summary>
    /// xUnit makes a new instance per test, so each test starts from a freshly built scene that has
    /// had one frame, which runs Start.
    /// </summary>
    public TinyPlanetTests() {
        Scene.Build();
        Player.Frame();
    }

    static string Type(params string[] lines) {
        foreach (string line in lines) {
            Scene.Do(line);
            Scene.Run();
        }
        return Scene.ScreenLine();
    }

    static void Open(string answer) {
        // Queues the picker's answer for the ReadLine in NativeToolkit.PickImage, then presses
        // Open.
        Console.SetIn(new StringReader(answer + "\n"));
        Type("click Open");
    }

    // Back, Save: the saved picture, top row first
    static byte[] Save() {
        string path = null;
        Action<string> saved = p => path = p;
        NativeToolkit.OnImageSaved += saved;
        // Back first returns to the main screen, where Save is among the shown buttons; otherwise
        // the click would be passed over.
        Type("click Back", "click Save");
        NativeToolkit.OnImageSaved -= saved;
        byte[] picture = ImageResult.FromMemory(File.ReadAllBytes(path), StbImageSharp.ColorComponents.RedGreenBlue).Data;
        File.Delete(path);
        return picture;
    }

    /// <summary>
    /// Pixel (x, y) of a 1024-wide picture, with y counted from the top: ground is strong green
    /// with little blue. For (512, 512) the bytes start at 3*(512*1024+512).
    /// </summary>
    static bool IsGround(byte[] picture, int x, int y) => picture[3 * (y * 1024 + x) + 1] > 200 && picture[3 * (y * 1024 + x) + 2] < 50;

    [Fact]
    public void TheStartEndsWhenItsInputEnds() {
        var start = new ProcessStartInfo("dotnet", typeof(Scene).Assembly.Location) { RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process process = Process.Start(start)) {
            process.StandardInput.WriteLine("click Help");
            process.StandardInput.Close();
            // Closing the input ends Main's read loop; click Help changes nothing on the main
            // screen, so both printed lines are the main buttons.
            bool ended = process.WaitForExit(20000);
            if (!ended) {
                process.Kill();
            }
            Assert.True(ended);
            Assert.Equal(MainButtons + "\n" + MainButtons + "\n", process.StandardOutput.ReadToEnd());
        }
    }

    [Fact]
    public void SaveRightAfterOpenWritesThePlanetOfTheNewPanorama() {
        Console.SetIn(new StringReader(Panorama + "\n"));
        // Do without Run: Save's own frames are the first the new panorama gets.
        Scene.Do("click Open");
        byte[] picture = Save();

        // The 1200-wide panorama still leaves a 1024-wide texture on the sphere.
        Assert.Equal(1024, ((Texture2D)Scene.manager.sphereOrient.GetComponent<Renderer>().material.mainTexture).width);
        Assert.True(IsGround(picture, 512, 512));
        Assert.False(IsGround(picture, 100, 100));
        Assert.True(picture[3 * (100 * 1024 + 100) + 2] > 200);
    }

    [Fact]
    public void ACancelledOrUnreadablePickChangesNothing() {
        Open(Panorama);
        byte[] before = Save();
        // An empty answer and a missing file both make PickImage report a null texture.
        Open("");
        Open("missing.png");
        Assert.Equal(before, Save());
    }

    [Fact]
    public void OrientDragTurnsTheSphereAndThePlanet() {
        Open(Panorama);
        byte[] before = Save();
        SphereRotator rotator = Scene.manager.sphereOrient.GetComponent<SphereRotator>();
        Type("drag 600 400 700 350");
        Assert.Equal(-89.9f, rotator.rotX);

        Type("click Orient", "drag 600 400 620 380");
        Assert.Equal(-20, rotator.rotY);
        Assert.Equal(-69.9f, rotator.rotX, 3);
        Assert.NotEqual(before, Save());
    }

    [Fact]
    public void CenterDragMovesTheIconAndThePlanetsCentre() {
        Open(Panorama);
        Type("click Center", "drag 640 300 698 358");
        ScaleWithParent icon = Scene.manager.moveIcon.GetComponent<ScaleWithParent>();
        Assert.Equal(0.6f, icon.center.x, 3);
        Assert.Equal(0.6f, icon.center.y, 3);

        byte[] picture = Save();
        Assert.True(IsGround(picture, 613, 410));
        Assert.False(IsGround(picture, 490, 530));
    }

    [Fact]
    public void ZoomSliderReRendersALargerPlanet() {
        Open(Panorama);
        Assert.False(IsGround(Save(), 512 + 150, 512));
        // In Zoom mode only Back and the Zoom slider are shown.
        Assert.Equal("Back Zoom=0.3", Type("click Zoom", "slider Zoom 0.3"));
        Assert.True(IsGround(Save(), 512 + 150, 512));
    }

    [Fact]
    public void ShapeIsRoundAtNineSidesAndAPolygonOtherwise() {
        MethodInfo latitudeMultiplier = typeof(TinyPlanetManager).GetMethod("LatitudeMultiplier", BindingFlags.Instance | BindingFlags.NonPublic);
        // LatitudeMultiplier is private, so it is called by reflection, with the side count from
        // the Shape slider and a magnitude fixed at 0.5.
        Func<float, float> multiplier = a => (float)latitudeMultiplier.Invoke(Scene.manager, new object[] { a, Scene.manager.sliderShape.value, 0.5f });
        Assert.Equal("Back Shape=9 ShapeMagnitude=0", Type("click Shape"));
        Assert.Equal(1, multiplier(0.3f));

        Type("slider Shape 4");
        Assert.Equal(1, multiplier(0), 4);
        // A square's corner lies √2 times as far out as the middle of its side, so magnitude 0.5
        // gives 1 + 0.5(√2 − 1) ≈ 1.207 at 45 degrees, and four sides repeat every π/2.
        Assert.Equal(1 + 0.5f * (MathF.Sqrt(2) - 1), multiplier(MathF.PI / 4), 4);
        Assert.Equal(multiplier(0.3f), multiplier(0.3f + MathF.PI / 2), 4);

        Type("slider Shape 9");
        Assert.Equal(1, multiplier(MathF.PI / 4));
    }

    [Fact]
    public void GraphPinDragReshapesThePlanet() {
        Open(Panorama);
        byte[] before = Save();
        Type("click Graph");
        Assert.Equal(4, Player.Shown().Count(g => g.name == "Circle(Clone)"));

        // The graph's corner is at (40, 160) and it is 800 by 400, so the end (200, 400) is (160,
        // 240) in pixels, or (0.2, 0.6) as the pin's point.
        Type("drag 149 290 200 400");
        Assert.Equal(5, Scene.graph.points.Count);
        Assert.Equal(new Vector2(0.2f, 0.6f), Scene.graph.points[2]);
        Assert.NotEqual(before, Save());
    }

    [Fact]
    public void GraphInsertsMergesAndKeepsItsEnds() {
        // The release at (560, 330) is (520, 170) in the graph, which is (0.65, 0.425), the new
        // fifth point.
        Type("click Graph", "drag 547 360 560 330");
        Assert.Equal(6, Scene.graph.points.Count);
        Assert.Equal(new Vector2(0.65f, 0.425f), Scene.graph.points[4]);
        Assert.Equal(6, Scene.graph.transform.Cast<Transform>().Count(t => t.name == "GraphPin(Clone)"));

        // The count drops from six to five, and the second point ends at (50, 85) / (800, 400) =
        // (0.0625, 0.2125).
        Type("drag 149 290 90 245");
        Assert.Equal(5, Scene.graph.points.Count);
        Assert.Equal(new Vector2(0.0625f, 0.2125f), Scene.graph.points[1]);

        // The end pins move only up and down: (100, 200) gives y 40/400 = 0.1 with x kept at 0,
        // and (700, 300) gives y 140/400 = 0.35 with x kept at 1.
        Type("drag 40 160 100 200", "drag 840 392 700 300");
        Assert.Equal(new Vector2(0, 0.1f), Scene.graph.points[0]);
        Assert.Equal(new Vector2(1, 0.35f), Scene.graph.points[4]);

        Vector2[] points = Scene.graph.points.ToArray();
        // A drag starting at (700, 200) leaves the points as they were.
        Type("drag 700 200 720 220");
        Assert.Equal(points, Scene.graph.points);
    }

    [Fact]
    public void HelpShowsTheCurrentModesTextAlone() {
        Assert.Equal(MainButtons, Type("click Help"));
        Assert.Equal("Back Help", Type("click Orient"));
        Assert.Equal($"Back Help \"{Scene.manager.textHelpOrient.text}\"", Type("click Help"));
        Assert.Equal($"Back Help \"{Scene.manager.textHelpGraph.text}\"", Type("click Back", "click Graph", "click Help"));
        // A second Help hides the text again.
        Assert.Equal("Back Help", Type("click Help"));
    }

    [Fact]
    public void BackFromAnyModeRestoresTheMainButtons() {
        foreach (string mode in new[] { "Orient", "Graph", "Zoom", "Rotate", "Repeat", "Shape", "Center" }) {
            Type("click " + mode, "click Help");
            Assert.Equal(MainButtons, Type("click Back"));
            // Back also returns the picture to its main-screen corner at (350, 10).
            Assert.Equal(new Vector2(350, 10), Scene.manager.targetRect.offsetMin);
        }
    }
}
