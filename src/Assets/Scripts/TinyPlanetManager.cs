/*
 * Builds a "tiny planet" image from an equirectangular source texture, where source x is longitude
 * over 2π and source y is colatitude over π, steered by UI sliders, a rotatable sphere and a
 * radius graph. Start launches a worker thread running RedrawWhenDirty. Whenever RedrawResult sets
 * bDirty, the worker copies the current parameters under lock(this). It then renders a 256×256
 * preview into colorData and, if nothing changed meanwhile, a 1024×1024 antialiased pass into
 * hiResData. Update, on the main thread and under the same lock, uploads whichever buffer is
 * flagged ready. Mode buttons swap the visible controls and animate the preview rectangle and
 * sphere between layouts.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.UI;
using Scripts.Core.Tools.UIShapes;

/// <summary>
/// The instance itself is the monitor for every lock(this), so the main thread and the render
/// thread exchange ready flags and snapshots through it.
/// </summary>
public class TinyPlanetManager : MonoBehaviour {

    // main display area
    public RawImage target;
    public RawImage imgCenter;

    // input image
    public Texture2D texSrc;
    private int srcWidth;
    private int srcHeight;
    /// <summary>
    /// Read by the worker inside getSampleAt. They are replaced only in OnImageLoad, while the
    /// worker is held in its wait loop by the bWaitForLoad handshake.
    /// </summary>
    private Color[] srcData;

    // orientation matrix
    private float[] matrix = new float[9];

    // active control
    private int mode;

    // interactive sphere
    public Transform sphereOrient;

    // main buttons
    public Button buttonOpen;
    public Button buttonBack;
    public Button buttonOrient;
    public Button buttonGraph;
    public Button buttonZoom;
    public Button buttonRotate;
    public Button buttonRepeat;
    public Button buttonShape;
    public Button buttonCenter;
    public Button buttonSave;
    public Button buttonHelp;

    // help
    public RectTransform panelHelp;
    public Text textHelpOrient;
    public Text textHelpGraph;
    public Text textProcessing;
    public RectTransform progressBar;
    /// <summary>
    /// Fraction from 0 to 1, written by the worker after each hi-res row and reset to 0 by
    /// RedrawResult. Update turns it into the progress bar's top offset: 0 gives -600 and 1 gives
    /// 0.
    /// </summary>
    private float progress;

    // graph mode
    public RectTransform graph;
    /// <summary>
    /// The zoom slider maps inversely: value 1 gives MIN_ZOOM and value 0 gives MAX_ZOOM.
    /// </summary>
    private float MIN_ZOOM = 1f;
    private float MAX_ZOOM = 10f;
    private float visibleMaxDistance;
    /// <summary>
    /// Computed in Start as the full output diagonal at MAX_ZOOM: sqrt(256²+256²)·10/256 ≈ 14.14.
    /// Radii are divided by it before being passed to the graph.
    /// </summary>
    private float maxDistance;
    public RectTransform panelVisibleMax;
    public RectTransform moveIcon;
    public Slider sliderZoom, sliderRotate, sliderRepeat;
    public Slider sliderShape, sliderShapeMagnitude;   
    private Graph graphScript;
    public Transform graphPinPrefab;
    public Transform circlePrefab;
    /// <summary>
    /// One ring per graph point, rebuilt by UpdateCircles whenever the point count changes.
    /// </summary>
    private List<Transform> circles = new List<Transform>();

    // animation
    public Image screenFade;
    public RectTransform panel;
    public RectTransform targetRect;
    public AnimationCurve animCurve;
    private float animTime = 1.0f;
    private Vector2 startOffsetMin;
    private Vector2 startOffsetMax;
    private Vector2 targetOffsetMax;
    private Vector2 targetOffsetMin;
    private float startSphereScale;
    private float targetSphereScale;

    // quality
    int dataOutWidth = 256;
    int dataOutHeight = 256;
    /// <summary>
    /// Planet centre in low-res output pixels. It is measured from the mirrored edge, so
    /// OnUpdateCenter stores 1-x and 1-y.
    /// </summary>
    Vector2 outputCenter = new Vector2(128, 128);
    Texture2D texTarget;
    Color[] colorData;
    /// <summary>
    /// Exactly four times the low-res size; getSampleAt divides the two with integer division,
    /// which gives a scale of 4 here and 1 for the preview.
    /// </summary>
    int hiResWidth = 1024;
    int hiResHeight = 1024;
    Texture2D texHiRes;
    Color[] hiResData;

    /// <summary>
    /// Four sub-pixel offsets per hi-res pixel; their colours are averaged equally.
    /// </summary>
    Vector2[] aaSamples = {new Vector2(-0.33f, -0.33f), new Vector2(-0.33f, 0.33f), 
                           new Vector2( 0.33f, -0.33f), new Vector2( 0.33f, 0.33f)};


    //--- shape
    float shapeAngle;
    float shapeCos;
    /// <summary>
    /// Derived from the shape slider in OnSliderShape and read by LatitudeMultiplier.
    /// </summary>
    float shapeSin;

    /// <summary>
    /// Starts true so the worker renders once as soon as it starts. The main thread sets it and the
    /// worker clears it when it takes a snapshot.
    /// </summary>
    private bool bDirty = true;
    /// <summary>
    /// Set by the worker and cleared by Update after upload. While it is true the worker starts no
    /// new render, so colorData is not overwritten before it is uploaded.
    /// </summary>
    private bool bLowResReady;
    private bool bHiResReady;
    private bool bReadyForSave;
    /// <summary>
    /// Handshake flags: OnImageLoad raises bWaitForLoad, and the worker answers with bLoadOk from
    /// its wait loop.
    /// </summary>
    private bool bWaitForLoad;
    private bool bLoadOk;
    private bool bQuit;

    /// <summary>
    /// Snapshot taken under lock at the start of each render, so one pass uses consistent values
    /// while the UI keeps changing. lockedZoom is already divided by dataOutHeight, and
    /// lockedRotate is in radians.
    /// </summary>
    float lockedZoom;
    float lockedRotate;
    float lockedRepeat;
    Vector2 lockedCenter;
    float lockedShape;
    float lockedShapeMagnitude;
    float[] lockedMatrix = new float[9];

    // Use this for initialization
    void Start () {
        // Fetched first: UpdateCircles returns early without it, and OnButtonBack below calls
        // UpdateCircles.
        graphScript = graph.GetComponent<Graph>();
        srcWidth = texSrc.width;
        srcHeight = texSrc.height;
        srcData = texSrc.GetPixels();        
        // Needs MAX_ZOOM and the output size, and must be set before any radius is normalised.
        maxDistance = Mathf.Sqrt(dataOutWidth*dataOutWidth+dataOutHeight*dataOutHeight) * MAX_ZOOM / dataOutHeight;

        // The sphere starts hidden; OnButtonBack keeps the target scale at 0.
        sphereOrient.localScale = new Vector3(0,0,0);

        // A 580×580 offset rectangle whose left edge is (panel width − 580)/2. For example, panel
        // width 1000 gives horizontal offsets 210 to 790.
        targetOffsetMin = new Vector2((panel.rect.width - 580)/2, 10);
        targetOffsetMax = targetOffsetMin + new Vector2(580, 580);
        targetRect.offsetMin = targetOffsetMin;
        targetRect.offsetMax = targetOffsetMax;

        texTarget = new Texture2D(dataOutWidth, dataOutHeight, TextureFormat.RGB24, false);
        target.texture = texTarget;
        colorData = new Color[dataOutWidth*dataOutHeight];

        texHiRes = new Texture2D(hiResWidth, hiResHeight, TextureFormat.RGB24, false);
        hiResData = new Color[hiResWidth*hiResHeight];

        // initialize matrix
        ComputeMatrix();

        // ComputeMatrix runs first, so the first snapshot copies a real orientation rather than
        // zeros.
        RedrawResult();

        OnButtonBack();

		// Started last, after every buffer and texture exists. Its loop ends only once OnDestroy
		// sets bQuit.
		Thread th = new Thread(new ThreadStart( RedrawWhenDirty ));
		th.Start();
	}

	//--- Add some callbacks to receive the results
	void OnEnable()
    {
            // Paired with the removals in OnDisable, so picked or saved images reach this
            // component only while it is enabled.
            NativeToolkit.OnImagePicked += OnImageLoad;
            NativeToolkit.OnImageSaved += ImageSaved;
    }

    void OnDisable()
    {
            NativeToolkit.OnImagePicked -= OnImageLoad;
            NativeToolkit.OnImageSaved -= ImageSaved;
    }

    void OnDestroy()
    {
            bQuit = true;
    }

    // Update is called once per frame
    void Update () {

        // animation
        animTime += 2*Time.deltaTime;
        // animTime grows by 2 per second, so each transition lasts 0.5 s. It starts at 1, so
        // nothing animates until a mode button resets it to 0.
        if (animTime <= 1) {
            targetRect.offsetMin = startOffsetMin + (targetOffsetMin - startOffsetMin)*animCurve.Evaluate(animTime);
            targetRect.offsetMax = startOffsetMax + (targetOffsetMax - startOffsetMax)*animCurve.Evaluate(animTime);
            float s = startSphereScale + (targetSphereScale - startSphereScale)*animCurve.Evaluate(animTime);
            sphereOrient.localScale = new Vector3(s,s,s);            
        } else {
            targetRect.offsetMin = targetOffsetMin;
            targetRect.offsetMax = targetOffsetMax;
            sphereOrient.localScale = new Vector3(targetSphereScale, targetSphereScale, targetSphereScale);           
        }

        if (screenFade.gameObject.activeSelf) {
            // The fade's alpha falls by 2 per second, from 1 to 0 in 0.5 s, and the overlay is
            // then deactivated.
            float a = screenFade.color.a - 2*Time.deltaTime;
            if (a <= 0) {
                screenFade.gameObject.SetActive(false);
            } else {
                Color c = screenFade.color;
                c.a = a;
                screenFade.color = c;
            }
        }

        // progress
        progressBar.offsetMax = new Vector2(0, -600*(1-progress));

        // update background thread results
        lock(this)
        {
            // Texture uploads happen here on the main thread. Testing and clearing each flag under
            // the lock pairs with the worker setting it under the same lock.
            if (bLowResReady) {
                texTarget.SetPixels(colorData);
                texTarget.Apply();
                target.texture = texTarget;
                bLowResReady = false;
            }
            // Applied after the low-res check, so if both buffers are ready in one frame the
            // hi-res texture is the one shown.
            if (bHiResReady) {
                texHiRes.SetPixels(hiResData);
                texHiRes.Apply();
                target.texture = texHiRes;
                bHiResReady = false;
                // Save is allowed only after the hi-res pixels are actually on texHiRes;
                // CoroutineSaveImage waits for this flag.
                bReadyForSave = true;
            }
        }       
    }

    /// <summary>
    /// Mode codes: 0 main menu, 1 orient, 2 graph, 3 zoom, 4 rotate, 5 repeat, 6 shape, 7 centre.
    /// </summary>
    public int GetMode() {
        return mode;
    }

    public void OnButtonBack() {
        mode = 0;
        buttonBack.gameObject.SetActive(false);
        buttonOpen.gameObject.SetActive(true);
        buttonOrient.gameObject.SetActive(true);
        buttonGraph.gameObject.SetActive(true);
        buttonZoom.gameObject.SetActive(true);
        buttonRotate.gameObject.SetActive(true);
        buttonRepeat.gameObject.SetActive(true);
        buttonShape.gameObject.SetActive(true);
        buttonCenter.gameObject.SetActive(true);
        buttonSave.gameObject.SetActive(true);

        graph.gameObject.SetActive(false);
        moveIcon.gameObject.SetActive(false);
        sliderZoom.gameObject.SetActive(false);
        sliderRotate.gameObject.SetActive(false);
        sliderRepeat.gameObject.SetActive(false);
        sliderShape.gameObject.SetActive(false);
        sliderShapeMagnitude.gameObject.SetActive(false);

        buttonHelp.gameObject.SetActive(false);
        panelHelp.gameObject.SetActive(false);
        textHelpOrient.gameObject.SetActive(false);
        textHelpGraph.gameObject.SetActive(false);

        // With mode now 0, this hides every graph ring.
        UpdateCircles();

        // Each mode button records the current rectangle and sphere scale as the start and resets
        // animTime, so Update tweens from wherever the last animation stopped.
        startOffsetMin = targetRect.offsetMin;
        startOffsetMax = targetRect.offsetMax;
        targetOffsetMin = new Vector2((panel.rect.width - 580)/2, 10);
        targetOffsetMax = targetOffsetMin + new Vector2(580, 580);

        startSphereScale = sphereOrient.localScale.x;
        targetSphereScale = 0f;

        animTime = 0;
    }

    public void OnButtonHelp() {
        panelHelp.gameObject.SetActive(!panelHelp.gameObject.activeSelf);
        // Text is toggled only in modes 1 and 2, alongside the panel, so the panel and the text
        // open and close together.
        if (mode == 1)
            textHelpOrient.gameObject.SetActive(!textHelpOrient.gameObject.activeSelf);
        else if (mode == 2)
            textHelpGraph.gameObject.SetActive(!textHelpGraph.gameObject.activeSelf);
    }

    private void OnImageLoad(Texture2D tex, string imgPath) 
    {
		if (tex == null) {
			return;
		}
        // Blocks the calling thread in 50 ms steps until the worker, sitting in its wait loop,
        // sets bLoadOk. From then until bWaitForLoad is cleared the worker samples nothing.
        bWaitForLoad = true;
        while (!bLoadOk) {
            Thread.Sleep(50);
        }
        texSrc = tex;        
        srcWidth = tex.width;
        srcHeight = tex.height;
        srcData = tex.GetPixels();

        // update background
        if (tex.width > 1024 || tex.height > 1024) {
            // Downsamples only the sphere's display texture to 1024×1024 by nearest neighbour;
            // srcData keeps full resolution for rendering. For a 4096×2048 source, pixel (512,
            // 512) reads source (2048, 1024).
            Color[] newData = new Color[1024*1024];
            for (int y=0; y<1024; ++y) {
                for (int x=0; x<1024; ++x) {
                    float xSrc = (1.0f*x/1024)*srcWidth;
                    float ySrc = (1.0f*y/1024)*srcHeight;
                    newData[y*1024+x] = srcData[((int)ySrc)*srcWidth + (int)xSrc];
                }
            }
            Texture2D texSmall = new Texture2D(1024, 1024, TextureFormat.RGB24, false);
            texSmall.SetPixels(newData);
            texSmall.Apply();
            sphereOrient.GetComponent<Renderer>().material.mainTexture = texSmall;
        } else {
            sphereOrient.GetComponent<Renderer>().material.mainTexture = tex;
        }

        // The wait is released before marking dirty, so the worker leaves its wait loop and
        // renders the new image.
        bWaitForLoad = false;
        RedrawResult();        
    }
     
    public void OnButtonOpen() {
        NativeToolkit.PickImage();
    }

    public void OnButtonSave() {
        ShowBackButtonOnly();
        // The back button is hidden too, so nothing can be navigated during the save; the
        // coroutine returns to the menu itself.
        buttonBack.gameObject.SetActive(false);
        StartCoroutine(CoroutineSaveImage());
    }

    IEnumerator CoroutineSaveImage () {
        // If the hi-res texture is already displayed, bReadyForSave is already true. Otherwise the
        // coroutine polls it once per frame.
        if (target.texture != texHiRes) {
            textProcessing.gameObject.SetActive(true);
            while (!bReadyForSave) {
                yield return null;
            }
            textProcessing.gameObject.SetActive(false);
        }        

        screenFade.gameObject.SetActive(true);
        screenFade.color = new Color(1, 1, 1, 1);

        GetComponent<AudioSource>().Play();

        DateTime dt = System.DateTime.Now;
        // The timestamp goes to the second, so two saves within the same second get the same name.
        string filename = "TinyPlanetPro-" + string.Format("{0:yyyy-MM-dd-HHmmss}", dt);                                                                         
        NativeToolkit.SaveImage(texHiRes, filename, "jpg");

        OnButtonBack();
    }

    private void ImageSaved(string path)
    {
        Debug.Log("Texture  saved to: " + path);
    }
    
    public void OnButtonOrient() {
        mode = 1;
        ShowBackButtonOnly();
        buttonHelp.gameObject.SetActive(true);

        startOffsetMin = targetRect.offsetMin;
        startOffsetMax = targetRect.offsetMax;
        // Moves the preview to a 400×400 square near the right edge and grows the sphere to scale
        // 4 for dragging.
        targetOffsetMin = new Vector2(panel.rect.width - 410, 100);
        targetOffsetMax = targetOffsetMin + new Vector2(400, 400);
        animTime = 0;
        startSphereScale = sphereOrient.localScale.x;
        targetSphereScale = 4f;
    }

    /// <summary>
    /// targetSphereScale is left unchanged, so the sphere keeps whatever target the previous layout
    /// set. mode is set before UpdateCircles so the rings become visible.
    /// </summary>
    public void OnButtonGraph() {
        mode = 2;
        ShowBackButtonOnly();
        graph.gameObject.SetActive(true);
        buttonHelp.gameObject.SetActive(true);

        UpdateCircles();

        startOffsetMin = targetRect.offsetMin;
        startOffsetMax = targetRect.offsetMax;
        targetOffsetMin = new Vector2(panel.rect.width - 360, 10);
        targetOffsetMax = targetOffsetMin + new Vector2(350, 350);
        startSphereScale = sphereOrient.localScale.x;
        animTime = 0;
    }

    /// <summary>
    /// Modes 3 to 6 share one layout, a 580 square whose left offset is panel width − 590, with the
    /// sphere shrunk to 0; only the slider shown differs.
    /// </summary>
    public void OnButtonZoom() {
        mode = 3;
        ShowBackButtonOnly();
        sliderZoom.gameObject.SetActive(true);
        startOffsetMin = targetRect.offsetMin;
        startOffsetMax = targetRect.offsetMax;
        targetOffsetMin = new Vector2(panel.rect.width - 590, 10);
        targetOffsetMax = targetOffsetMin + new Vector2(580, 580);
        startSphereScale = sphereOrient.localScale.x;
        targetSphereScale = 0f;
        animTime = 0;
    }

    public void OnButtonRotate() {
        mode = 4;
        ShowBackButtonOnly();
        sliderRotate.gameObject.SetActive(true);
        startOffsetMin = targetRect.offsetMin;
        startOffsetMax = targetRect.offsetMax;
        targetOffsetMin = new Vector2(panel.rect.width - 590, 10);
        targetOffsetMax = targetOffsetMin + new Vector2(580, 580);
        startSphereScale = sphereOrient.localScale.x;
        targetSphereScale = 0f;
        animTime = 0;
    }

    public void OnButtonRepeat() {
        mode = 5;
        ShowBackButtonOnly();
        sliderRepeat.gameObject.SetActive(true);
        startOffsetMin = targetRect.offsetMin;
        startOffsetMax = targetRect.offsetMax;
        targetOffsetMin = new Vector2(panel.rect.width - 590, 10);
        targetOffsetMax = targetOffsetMin + new Vector2(580, 580);
        startSphereScale = sphereOrient.localScale.x;
        targetSphereScale = 0f;
        animTime = 0;
    }

    public void OnButtonShape() {
        mode = 6;
        ShowBackButtonOnly();
        sliderShape.gameObject.SetActive(true);
        sliderShapeMagnitude.gameObject.SetActive(true);
        startOffsetMin = targetRect.offsetMin;
        startOffsetMax = targetRect.offsetMax;
        targetOffsetMin = new Vector2(panel.rect.width - 590, 10);
        targetOffsetMax = targetOffsetMin + new Vector2(580, 580);
        startSphereScale = sphereOrient.localScale.x;
        targetSphereScale = 0f;
        animTime = 0;
    }

    /// <summary>
    /// The same centred layout as the main menu, with the move icon shown for dragging the planet
    /// centre.
    /// </summary>
    public void OnButtonCenter() {
        mode = 7;
        ShowBackButtonOnly();
        moveIcon.gameObject.SetActive(true);
        startOffsetMin = targetRect.offsetMin;
        startOffsetMax = targetRect.offsetMax;
        targetOffsetMin = new Vector2((panel.rect.width - 580)/2, 10);
        targetOffsetMax = targetOffsetMin + new Vector2(580, 580);
        startSphereScale = sphereOrient.localScale.x;
        targetSphereScale = 0f;
        animTime = 0;
    }

    /// <summary>
    /// Only the main buttons are toggled; help and sliders are left to the caller.
    /// </summary>
    public void ShowBackButtonOnly() {
        buttonBack.gameObject.SetActive(true);

        buttonOpen.gameObject.SetActive(false);
        buttonOrient.gameObject.SetActive(false);
        buttonGraph.gameObject.SetActive(false);
        buttonZoom.gameObject.SetActive(false);
        buttonRotate.gameObject.SetActive(false);
        buttonRepeat.gameObject.SetActive(false);
        buttonShape.gameObject.SetActive(false);
        buttonCenter.gameObject.SetActive(false);
        buttonSave.gameObject.SetActive(false);

    }

    /// <summary>
    /// The matrix must be rebuilt before marking dirty, so the worker's next snapshot copies the
    /// new orientation.
    /// </summary>
    public void OnChangeOrientation() {
        ComputeMatrix();
        RedrawResult();
    }

    public void OnUpdateCenter(float x, float y) {
        // The input is mirrored: x = 0.25 gives outputCenter.x = 192.
        outputCenter.x = (1-x)*dataOutWidth;
        outputCenter.y = (1-y)*dataOutHeight;
        ComputeMatrix();
        RedrawResult();
    }

    public void OnSliderZoom() {
        RedrawResult();
    }

    public void OnSliderRotate() {
        RedrawResult();
    }

    public void OnSliderRepeat() {
        RedrawResult();
    }

    public void OnSliderShape() {
        // Half the interior angle of a regular n-gon, (n−2)π/(2n): n=4 gives π/4, n=3 gives π/6,
        // and n=6 gives π/3.
        shapeAngle = (sliderShape.value - 2)*Mathf.PI/2/sliderShape.value;
        shapeCos = Mathf.Cos(shapeAngle);
        shapeSin = Mathf.Sin(shapeAngle);
        RedrawResult();
    }

    /// <summary>
    /// Only flags work for the worker. Clearing bReadyForSave makes a pending save wait for the new
    /// hi-res pass.
    /// </summary>
    public void RedrawResult() {
        bDirty = true;
        bReadyForSave = false;
        updateVisibleMaxDistance();
        progress = 0;
        UpdateCircles();
    }

    private void updateVisibleMaxDistance() {
        float dX;
        // Picks the farther edge on each axis, so the result is the distance to the farthest
        // corner. If the centre is exactly at the midpoint, the centre value itself is used.
        if (outputCenter.x < dataOutWidth/2f) {
            dX = dataOutWidth - outputCenter.x;
        } else {
            dX = outputCenter.x;
        }
        float dY;
        if (outputCenter.y < dataOutHeight/2f) {
            dY = dataOutHeight - outputCenter.y;
        } else {
            dY = outputCenter.y;
        }                
        float zoom = (MIN_ZOOM + (MAX_ZOOM - MIN_ZOOM)*(1-sliderZoom.value))/dataOutHeight;
        // At centre (128,128) with zoom slider 1: sqrt(128²+128²)/256 ≈ 0.707. With slider 0 it
        // becomes ×10, ≈ 7.07.
        visibleMaxDistance = Mathf.Sqrt(dX*dX + dY*dY) * zoom;
        Vector2 r = graph.offsetMax - graph.offsetMin;
        // Shades the reachable share of the graph width. The examples above give 0.707/14.14 =
        // 0.05 and 7.07/14.14 = 0.5.
        panelVisibleMax.offsetMax = new Vector2(r.x * visibleMaxDistance/maxDistance, r.y);
    }

    private float GraphValueAt(float x) {
        return graphScript.GraphValueAt(x);
    }

    /// <summary>
    /// Builds an orthonormal basis: vz is the unit vector at the sphere's angles, vy is vz×(0,0,1)
    /// normalised, and vx is vy×vz. They are stored as columns, so multiplying by the matrix sends
    /// local +z, the planet centre, to vz.
    /// </summary>
    private void ComputeMatrix() { 
        Vector3 vx,vy,vz;
        float latitude = sphereOrient.GetComponent<SphereRotator>().rotX*Mathf.Deg2Rad + Mathf.PI/2;
        float longitude = sphereOrient.GetComponent<SphereRotator>().rotY*Mathf.Deg2Rad + Mathf.PI/2;
        // With rotX = rotY = 0 both angles are π/2, so vz = (0,1,0), vy = (1,0,0) and vx =
        // (0,0,1). The planet centre then samples a quarter of the way across the source and
        // halfway up.
        vz = new Vector3 (Mathf.Cos(longitude) * Mathf.Sin(latitude), Mathf.Sin(longitude) * Mathf.Sin(latitude), Mathf.Cos(latitude));
        Vector3 el = new Vector3(0,0,1);
        vy = Vector3.Cross (vz, el);
        float ySize = vy.x*vy.x + vy.y*vy.y + vy.z*vy.z;
        // When vz is parallel to the z axis the cross product is zero, and a fixed perpendicular
        // axis replaces it.
        if (ySize == 0) {
            vy = new Vector3(1,0,0);
        } else {
            float yLength = Mathf.Sqrt(ySize);
            vy.x = vy.x/yLength;
            vy.y = vy.y/yLength;
            vy.z = vy.z/yLength;
        }
        vx = Vector3.Cross (vy, vz);               
        matrix[0] = vx.x;
        matrix[1] = vy.x;
        matrix[2] = vz.x;
        matrix[3] = vx.y;
        matrix[4] = vy.y;
        matrix[5] = vz.y;
        matrix[6] = vx.z;
        matrix[7] = vy.z;
        matrix[8] = vz.z;        
    }

    public void UpdateCircles() {
        if (!graphScript) {
            return;
        }
        // Rebuilds only when the point count differs. It destroys children whose names start with
        // "Circle" before creating fresh instances.
        if (circles.Count != graphScript.points.Count) {
            foreach (Transform t in target.transform) {
                if (t.name.StartsWith("Circle")) {
                    Destroy(t.gameObject);
                }
            }
            circles.Clear();
            for (int i=0; i<graphScript.points.Count; ++i) {
                Transform t = Instantiate(circlePrefab, Vector3.zero, Quaternion.identity);
                t.SetParent(target.transform);
                t.GetComponent<RectTransform>().localScale = new Vector3(1,1,1);
                // Colours cycle through pointColors by index modulo its length.
                t.GetComponent<UICircleBorder>().color = graphScript.pointColors[i % graphScript.pointColors.Length];
                circles.Add(t);
            }
        }

        // update visibility
        float zoom = (MIN_ZOOM + (MAX_ZOOM - MIN_ZOOM)*(1-sliderZoom.value));
        for (int i=0; i<circles.Count; ++i) {
            ScaleWithParent s = circles[i].GetComponent<ScaleWithParent>();
            s.center = moveIcon.GetComponent<ScaleWithParent>().center;
            // Ring scale is 2·x·maxDistance/zoom. For x = 0.05 at zoom slider 1 (zoom 1) that is
            // 0.05·2·14.14 ≈ 1.41.
            s.scale = new Vector2(graphScript.points[i].x, graphScript.points[i].x)*2*maxDistance/zoom;
            int sides = (int)sliderShape.value;
            // Slider value 9 means round; it is drawn as a 30-sided polygon, matching
            // LatitudeMultiplier returning 1 at 9.
            if (sides == 9)
                sides = 30;
            if (circles[i].GetComponent<UICircleBorder>().Sides != sides) {
                circles[i].GetComponent<UICircleBorder>().Sides = sides;
                circles[i].GetComponent<UICircleBorder>().SetVerticesDirty();               
            }

            if (mode == 2) {
                // Shown only in graph mode, and only when the point's radius lies inside the
                // visible fraction.
                if (graphScript.points[i].x < visibleMaxDistance/maxDistance) {
                    circles[i].gameObject.SetActive(true);
                } else {
                    circles[i].gameObject.SetActive(false);
                }                        
            } else {
                circles[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Returns a factor that scales the polar angle by direction, producing a regular polygon
    /// outline. It returns 1 when the shape slider reads 9.
    /// </summary>
    private float LatitudeMultiplier (float longitude, float shape, float shapeMagnitude) {
        if (sliderShape.value == 9) {
            return 1;
        }
        // a from Atan2 lies in [−π, π], so shifting by π makes it non-negative before the
        // remainder folds it into one sector of width 2π/shape.
        longitude += Mathf.PI;
        longitude = longitude % (2*Mathf.PI/shape);
        float cos = Mathf.Cos(longitude);
        float sin = Mathf.Sin(longitude);
        // Equals sin(θ+φ)/sinθ, with θ = shapeAngle and φ the position in the sector. It is 1 at a
        // sector's start; for shape 4 at φ = π/4 it is 1/sin(π/4) ≈ 1.414.
        float delta = (cos*shapeSin + sin*shapeCos) / shapeSin;
        // Magnitude 0 leaves r unchanged and magnitude 1 applies delta in full.
        return 1 + (delta - 1)*shapeMagnitude;
    }

    private void RedrawWhenDirty() {
        while(!bQuit) {
            // While a load is pending, the worker keeps signalling bLoadOk every 50 ms. It clears
            // bLoadOk afterwards so the next load waits for a fresh answer.
            while (bWaitForLoad) {
                bLoadOk = true;
                Thread.Sleep(50);
            }
            bLoadOk = false;
            // Idles while nothing changed or while the last preview has not yet been uploaded.
            if (!bDirty || bLowResReady) {
                Thread.Sleep(50);
            } else {
                // Lock current parameters
                lock(this) 
                {
                    // Clearing bDirty inside the snapshot lock means any change made after the
                    // copy sets it again and triggers another pass.
                    bDirty = false;
                    lockedZoom = (MIN_ZOOM + (MAX_ZOOM - MIN_ZOOM)*(1-sliderZoom.value))/dataOutHeight;
                    lockedRotate = (sliderRotate.value) * 2 * Mathf.PI;
                    lockedRepeat = sliderRepeat.value;
                    lockedCenter = outputCenter;
                    lockedShape = sliderShape.value;
                    lockedShapeMagnitude = sliderShapeMagnitude.value;
                    // Called inside the same lock as the parameter copy, before sampling begins.
                    graphScript.LockPoints();
                    for (int i=0; i<9; ++i) {
                        lockedMatrix[i] = matrix[i];
                    }
                }

                // low resolution pass
                for (int y=0; y<dataOutHeight; ++y) {
                    // Preview pass: one sample per pixel with scale 1.
                    for (int x=0; x<dataOutWidth; ++x) {
                        colorData[y*dataOutWidth+x] = getSampleAt(x, y, dataOutWidth, dataOutHeight);
                    }
                }
                
                lock(this) 
                {
                    // Set even if parameters changed during the pass; the next loop then waits for
                    // Update to upload it before re-rendering.
                    bLowResReady = true;
                }             

                // high resolution pass
                if (!bDirty && !bWaitForLoad) {
                    // Runs only if nothing changed and no load began during the preview. Each row
                    // is checked afterwards, and the pass is abandoned as soon as either flag
                    // appears.
                    for (int y=0; y<hiResHeight; ++y) {                        
                        for (int x=0; x<hiResWidth; ++x) {
                            Vector3 sample = Vector3.zero;
                            for (int s=0; s<aaSamples.Length; ++s) {
                                Color c = getSampleAt(x + aaSamples[s].x, y + aaSamples[s].y, hiResWidth, hiResHeight);
                                sample.x += c.r;
                                sample.y += c.g;
                                sample.z += c.b;                                
                            }

                            float numSamples = aaSamples.Length;
                            hiResData[y*hiResWidth+x].r = sample.x/numSamples;
                            hiResData[y*hiResWidth+x].g = sample.y/numSamples;
                            hiResData[y*hiResWidth+x].b = sample.z/numSamples;
                        }
                        if (bDirty || bWaitForLoad) {
                            break;
                        }
                        // Row 511 gives 511/1023 ≈ 0.4995.
                        progress = 1.0f*y/(hiResHeight-1);
                    }
                    lock(this) 
                    {
                        // Rechecked under the lock, so a pass that was interrupted or outdated is
                        // never published.
                        if (!bDirty && !bWaitForLoad) {
                            bHiResReady = true;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps an output pixel, possibly fractional, to a source colour using only the locked
    /// parameters.
    /// </summary>
    Color getSampleAt(float x, float y, int targetWidth, int targetHeight) {
        // Integer division: 1024/256 = 4 for hi-res and 256/256 = 1 for the preview, so both
        // resolutions map onto the same plane.
        Vector2 scale = new Vector2(targetWidth/dataOutWidth, targetHeight/dataOutHeight);
        // compute relative coordinates
        float px = (targetWidth - 1 - x    - lockedCenter.x*scale.x)*lockedZoom / scale.x;
        // Measured from the mirrored pixel. In the preview, pixel (0,0) with centre (128,128) and
        // zoom 1/256 gives px = py = 127/256 ≈ 0.496.
        float py = (targetHeight - 1 - y   - lockedCenter.y*scale.y)*lockedZoom / scale.y;

        // compute polar coordinates
        float r = Mathf.Sqrt(px*px + py*py);
        // The radius, normalised by maxDistance, goes through the graph, and ×2π turns the result
        // into the colatitude from the planet centre: 0 is the centre and π the opposite pole.
        r = 2*Mathf.PI*GraphValueAt(r/maxDistance);
        // Repeat multiplies this angle, so 2 wraps the source twice around the planet. Rotate
        // slider 0.25 subtracts π/2. The shape factor uses the unrepeated angle, so its sectors
        // stay fixed in the output.
        float a = Mathf.Atan2(py, px);
        
        // apply repeat and rotate
        float longitude = lockedRepeat*a - lockedRotate;

        // apply shape
        r *= LatitudeMultiplier(a, lockedShape, lockedShapeMagnitude);

        // spherical coordinates
        float cya = Mathf.Sin(r);
        // A unit vector with colatitude r and longitude longitude. The matrix rows then give vx·x
        // + vy·y + vz·z.
        Vector3 xyz = new Vector3(Mathf.Cos(longitude)*cya, Mathf.Sin(longitude)*cya, Mathf.Cos(r));

		// Apply matrix
        Vector3 v = new Vector3(xyz.x*lockedMatrix[0] + xyz.y*lockedMatrix[1] + xyz.z*lockedMatrix[2],
                                xyz.x*lockedMatrix[3] + xyz.y*lockedMatrix[4] + xyz.z*lockedMatrix[5],
                                xyz.x*lockedMatrix[6] + xyz.y*lockedMatrix[7] + xyz.z*lockedMatrix[8]);

        // rounded x and y
        float roundedX = Mathf.Atan2(v.y, v.x);
        // Converts back to equirectangular angles: Atan2 gives longitude in [−π, π] and Acos gives
        // colatitude in [0, π].
        float roundedY = Mathf.Acos(v.z);

        // Wraps longitude into [0, 2π] so it maps across the full source width.
        while (roundedX < 0) {
            roundedX += (2*Mathf.PI);
        }
        while (roundedX > (2*Mathf.PI)) {
            roundedX -= (2*Mathf.PI);
        }
    
        int xSrc = Mathf.FloorToInt(roundedX / (2*Mathf.PI) * srcWidth);
        int ySrc = Mathf.FloorToInt(roundedY / Mathf.PI * srcHeight);

        // Exactly 2π or π would index one past the last column or row; clamping keeps the index in
        // range.
        xSrc = Mathf.Clamp(xSrc, 0, srcWidth-1);
        ySrc = Mathf.Clamp(ySrc, 0, srcHeight-1);

        // Row-major like GetPixels, which lists rows from the bottom, so ySrc = 0 (v.z = 1) reads
        // the bottom row.
        int id = ySrc*srcWidth + xSrc;

        return srcData[id];
    }
}
