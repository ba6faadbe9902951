using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Scripts.Core.Tools.UIShapes;

/**
* @brief Represents the curve that the user uploads on STEP (c). It is used to transform spheres into tiny planets (d).
* Users can select any of the points that are already in the curve, or click in any line segment to add a new point.
* Points in the extremes cannot be moved on the x-axis.
* Points already on the curve cannot overlapped on the x-axis.
*/
public class Graph : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
    /** 
    * @brief Manager in charge of communicating and updaring fragments in the application.
    */
    public TinyPlanetManager manager;
    /**
    * @brief Colors assigned to the pins of the curve, repeated cyclically.
    */
    public Color[] pointColors = new Color[] {
        new Color(.625f, 0, 0),
        new Color(0, .625f, 0),
        new Color(.8f, 0.3125f, 0),
        new Color(0, 0, .625f),
        new Color(.625f, .625f, 0),
        new Color(.5f, 0, .5f)        
    };
    /// <summary>
    /// Curve points in normalised units, both axes from 0 to 1 of the graph canvas. The drag and
    /// insert logic keeps them in ascending x order, which GraphValueAt depends on.
    /// </summary>
    public List<Vector2> points = new List<Vector2>();
    /** 
    * @brief When user click TINY PLANETS, all the points in the curve will be locked to prevent any modification. 
    * This scheme allows us to have a record of the current points in an offline locking step.
    */ 
    public List<Vector2> lockedPoints = new List<Vector2>();
    /**
    * @brief Prefab instantiated for each point of the curve.
    */
    public Transform prefabGraphPin;
    /**
    * @brief Object holding the line component that draws the curve.
    */
    public RectTransform line;
    /**
    * @brief Line component that draws the curve segments between the points.
    * @sa UILine
    */
    private UILine uiLine;
    /**
    * @brief For each graph point in points list, a graph pin object is instantiated and appended to an index in pointRects.
    * This list is never used directly, only to modify the offset in case for drag events. It is needed to reverse the conversion
    * from raw x and y variables to the x and y offset presented in the graph view.
    */
    private List<RectTransform> pointRects = new List<RectTransform>();
    /**
    * @brief Maximum distance from a point or segment for a click to select it.
    */
    private float CLICK_TOLERANCE = 30;
    /**
    * @brief If user drags a point to this distance of the predecessor or sucessor, such two points collide and it is merged into one.
    */
    private float MERGE_TOLERANCE = 30;
    /**
    * @brief The index of the selected point in the points list. It is -1 when no point is selected and will be assigned by the
    * OnPointerDown event delegate.
    */
    private int selectedIndex = -1;

    // Start is called before the first frame update
    void Start() {
        uiLine = line.GetComponent<UILine>();
        /* Initial points for the tests performed in the paper */
        points.Clear();
        // The first point must sit at x = 0 and the last at x = 1, because Update pins the end
        // points to those edges while dragging.
        points.Add(new Vector2(0, 0));
        points.Add(new Vector2(0.055f, 0.195f));
        points.Add(new Vector2(0.136f, 0.325f));
        points.Add(new Vector2(0.267f, 0.418f));
        points.Add(new Vector2(1, 0.58f));

        RedrawGraph();
    }

    // Update is called once per frame
    void Update() {
        /*If any point is selected, continously calculate new position of selected point according current mouse position*/
        if(selectedIndex >= 0) {
            /*Given mouse position relative to Graph Canvas, we calculte x and y offset*/
            Vector2 newOffset;
            RectTransform rt = GetComponent<RectTransform>();
            // If the mouse is outside the canvas, this frame is skipped but the selection stays,
            // so the drag resumes when the mouse comes back.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, Input.mousePosition, null, out newOffset)) {
                return;
            }

            /*Apply rectangle bounding boxes*/
            float deltaX = rt.offsetMax.x - rt.offsetMin.x;/*width of graph canvas*/
            float deltaY = rt.offsetMax.y - rt.offsetMin.y;/*height of graph canvas*/

            if (newOffset.x < 0) {
                newOffset.x = 0;
            }
            if (newOffset.x > deltaX) {
                newOffset.x = deltaX;
            }
            if (newOffset.y < 0) {
                newOffset.y = 0;
            }
            if (newOffset.y > deltaY) {
                newOffset.y = deltaY;
            }

            /*Prevent the selected point from crossing its neighbours on the x-axis*/
            if(selectedIndex == 0) {
                // The end points can only move vertically. This keeps the curve defined over the
                // whole 0..1 x range.
                newOffset.x = 0;
            } else {
                // Clamping to the neighbours' x keeps the list sorted by x, so no point can pass
                // another.
                if(newOffset.x < PointToCanvas(selectedIndex - 1).x) {
                    newOffset.x = PointToCanvas(selectedIndex - 1).x;
                }
            }
            if (selectedIndex == points.Count -1) {
                newOffset.x = deltaX;
            } else {
                if (newOffset.x > PointToCanvas(selectedIndex + 1).x) {
                    newOffset.x = PointToCanvas(selectedIndex + 1).x;
                }
            }

            /*Next, we prevent duplicates 
             One for the selected point and  its predecessor*/
            if(selectedIndex > 0) {
                Vector2 otherPoint = PointToCanvas(selectedIndex - 1);
                float distance = (otherPoint - newOffset).SqrMagnitude();
                // Squared distances are compared, so a 30 px tolerance means 900. The selected
                // point is removed and the drag carries on with its predecessor. Index 0 is never
                // removed here.
                if (distance <= MERGE_TOLERANCE * MERGE_TOLERANCE) {
                    points.RemoveAt(selectedIndex);
                    selectedIndex--;
                    RedrawGraph();
                }
            }
            /* And one for the selected point and its successor */
            if (selectedIndex > 0 && selectedIndex < points.Count -1) {
                Vector2 otherPoint = PointToCanvas(selectedIndex + 1);
                float distance = (otherPoint - newOffset).SqrMagnitude();
                if (distance <= MERGE_TOLERANCE * MERGE_TOLERANCE) {
                    // The selected point is removed and selectedIndex now refers to the former
                    // successor, which then takes newOffset below.
                    points.RemoveAt(selectedIndex);
                    RedrawGraph();
                }
            }

            /*Having the offset of the pin updated, we update the graph line and the point UI representation*/
            uiLine.Positions[selectedIndex] = newOffset;
            uiLine.SetAllDirty();
            // The pin is a 20x20 rect centred on the point, matching the 10 px pin radius.
            pointRects[selectedIndex].offsetMin = new Vector2(newOffset.x - 10, newOffset.y - 10);
            pointRects[selectedIndex].offsetMax = pointRects[selectedIndex].offsetMin + new Vector2(20, 20);
            /*Finally, we save the raw x and y variables*/
            points[selectedIndex] = new Vector2(newOffset.x / deltaX, newOffset.y / deltaY);

            /*We inform the manager that the graph was modified to instantly visualize the new result!*/
            manager.RedrawResult();
        }
    }

    /* Converts point to Graph Canvas UI position*/
    private Vector2 PointToCanvas(int index) {
        RectTransform rt = GetComponent<RectTransform>();
        return new Vector2(points[index].x * (rt.offsetMax.x - rt.offsetMin.x), points[index].y * (rt.offsetMax.y - rt.offsetMin.y));
    }

    /* Converts point to its equivalent representation in the Graphs Canvas UI position (inverse of PointToCanvas)*/
    private Vector2 CanvasToPoint(Vector2 point) {
        RectTransform rt = GetComponent<RectTransform>();
        return new Vector2(point.x / (rt.offsetMax.x - rt.offsetMin.x), point.y / (rt.offsetMax.y - rt.offsetMin.y));
    }

    /* Event delegate for pointer down event to check if user clicked in any pin or segment*/
    public void OnPointerDown(PointerEventData ped) {
        /* Position of mouse over Graph Canvas*/
        Vector2 mousePos;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(GetComponent<RectTransform>(), Input.mousePosition, null, out mousePos)) {
            return;
        }

        /*Step 1: Each pin has 10px radius (that is reason why each pin game object has a 20x20 size). 
         We select the closest pin whose distance to the click is within CLICK_TOLERANCE.
         If no pin is close enough, the selected index stays -1  */
        selectedIndex = -1;
        // Any start value above 900 (CLICK_TOLERANCE squared) works, so every pin within tolerance
        // can win.
        float closestDistance = 99999;
        for (int i = 0; i < points.Count; i++) {
            Vector2 other = PointToCanvas(i);
            float dx = mousePos.x - other.x;
            float dy = mousePos.y - other.y;
            float distance = dx * dx + dy * dy;
            // When pins overlap, the closest one to the click is selected.
            if (distance <= CLICK_TOLERANCE * CLICK_TOLERANCE && distance < closestDistance) {
                closestDistance = distance;
                selectedIndex = i;
            }
        }

        /* 
         Step 2: If user didn't clicked in any pin, we consider he wants to add a new point in the curve. Thus, we calculate
        the distance from the click to each segment line. When we find a segment with distance smaller than CLICK_TOLERANCE
        we consider that this segment was clicked and a new pin should be inserted. Also, the selected point index is now this
        new segment, enabling users to drag such pin.
        */
        if (selectedIndex == -1) {
            int segmentIndex = -1;
            float closestSegmentDistance = 99999;
            for (int i = 0; i < points.Count - 1; i++) {
                Vector2 a = PointToCanvas(i);
                Vector2 b = PointToCanvas(i + 1);
                float lengthSquared = (a - b).SqrMagnitude();
                // t is the click's projection onto segment a-b: 0 at a, 1 at b. Outside 0..1 the
                // nearest spot is an end point, which Step 1 already covered.
                float t = Vector2.Dot(mousePos - a, b - a) / lengthSquared;
                if (t < 0 || t > 1) {
                    continue;
                }
                Vector2 projection = new Vector2(a.x + t*(b.x - a.x), a.y + t * (b.y - a.y));
                float currDist = (mousePos - projection).magnitude;
                if (currDist <= CLICK_TOLERANCE && currDist < closestSegmentDistance) {
                    segmentIndex = i;
                    closestSegmentDistance = currDist;
                }
            }
            if (segmentIndex != -1) {
                // The new point goes right after the segment start, so it joins the curve between
                // a and b and is dragged from the next Update.
                points.Insert(segmentIndex + 1, CanvasToPoint(mousePos));
                selectedIndex = segmentIndex + 1;

                RedrawGraph();
            }
        }
    }

    /* Event delegate for releasing the mouse. The user no longer drags any point. */
    public void OnPointerUp(PointerEventData ped) {
        selectedIndex = -1;
    }

    /// <summary>
    /// This rebuilds every pin from scratch, so pointRects indices match points again after a point
    /// is inserted or removed.
    /// </summary>
    private void RedrawGraph() {
        /*Step 1: Update all line segments*/
        uiLine.Positions.Clear();
        for (int j = 0; j < points.Count; j++) {
            uiLine.Positions.Add(PointToCanvas(j));
        }

        /*Step 2: Destroy all existing pin UI elements, i.e., those children objects that start with GraphPin*/
        foreach (Transform child in transform) {
            // Pins are found by name, so the pin prefab's name must start with "GraphPin" (clones
            // keep that prefix).
            if (child.name.StartsWith("GraphPin")) {
                Object.Destroy(child.gameObject);
            }
        }
        // Destroy only takes effect at the end of the frame, but the old pins are dropped from
        // pointRects now, so they are no longer moved.
        pointRects.Clear();

        /*Step 3: For each point, we instantiate a Graph Pin object at Graph Canvas .*/
        for (int i = 0; i < points.Count; ++i) {
            RectTransform rt = (RectTransform)Instantiate(prefabGraphPin, Vector3.zero, Quaternion.identity);
            // Colours repeat after six points: the 7th pin gets the first colour.
            rt.GetComponent<Image>().color = pointColors[i % pointColors.Length];
            pointRects.Add(rt);
            // Offsets are set after parenting because they are relative to the parent rect.
            pointRects[i].SetParent(transform);
            pointRects[i].offsetMin = PointToCanvas(i) - new Vector2(10, 10);
            pointRects[i].offsetMax = pointRects[i].offsetMin + new Vector2(20, 20);
        }
        // Update position of all spheres in Object View.
        manager.UpdateCircles();
    }

    /*Given a position x of the graph from xMin to xMax, determine the y-axis*/
    public float GraphValueAt(float x) {
        // This reads lockedPoints, not the live points, so results change only after LockPoints.
        // It needs at least two locked points. The loop stops at Count-2 so i+1 is always valid,
        // and x past the last point extrapolates the last segment. Example: points (0,0) and
        // (1,0.58) at x = 0.5 give 0.29.
        int i = 0;
        for (; i < lockedPoints.Count-2; i++) {
            if (x <= lockedPoints[i + 1].x) {
                /*We can get the y level from ith and  (i+1)-th point, since it is beetween such range*/
                break;
            }
        }
        /* Linearly interpolate y level */
        float itp = (x - lockedPoints[i].x) / (lockedPoints[i+1].x - lockedPoints[i].x);
        return lockedPoints[i].y + itp * (lockedPoints[i + 1].y - lockedPoints[i].y);
    }

    /*Push current points to lockedPoints to enable all other fragments the retrieval of graph values.*/
    public void LockPoints() {
        // Vector2 is a struct, so later edits to points do not alter the locked copy.
        lockedPoints.Clear();
        for (int i = 0; i < points.Count; i++) {
            lockedPoints.Add(points[i]);
        }
    }

}
