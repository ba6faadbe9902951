/*
 * Lets the user drag a marker across this image to choose a point in normalized coordinates. A
 * press records the pointer's local position; each frame in mode 7, Update turns the pointer
 * movement into a fraction of the image size and moves the center of the drag icon's
 * ScaleWithParent, clamped to 0–1. It then reports the new center to the manager.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TargetImage : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
    public TinyPlanetManager manager;
    public RectTransform dragIcon;
    private bool isDragging = false;
    private Vector2 prevRectCoord;
    private RectTransform rt;

    // Start is called before the first frame update
    void Start() {
        rt = GetComponent<RectTransform>();
    }

    // Update is called once per frame
    void Update() {
        // In any other mode the drag is cancelled, so a fresh press is needed afterwards.
        if(manager.GetMode() == 7 && isDragging) {
             Vector2 newRectCoord;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, Input.mousePosition, null, out newRectCoord);
            Vector2 deltaDisplace = newRectCoord - prevRectCoord;
        
            float deltaX = rt.offsetMax.x - rt.offsetMin.x;
            float deltaY = rt.offsetMax.y - rt.offsetMin.y;
            ScaleWithParent swp = dragIcon.GetComponent<ScaleWithParent>();
            // For example, a 50px move on a 200px-wide image shifts center.x by 0.25.
            swp.center += new Vector2(deltaDisplace.x / deltaX, deltaDisplace.y / deltaY);
            swp.center.x = Mathf.Clamp(swp.center.x, 0, 1);
            swp.center.y = Mathf.Clamp(swp.center.y, 0, 1);
            manager.OnUpdateCenter(swp.center.x, swp.center.y);
        
            prevRectCoord = newRectCoord;
        } else {
            isDragging = false;
        }
    }

    public void OnPointerDown(PointerEventData ped) {
        isDragging = true;
        // Records the press position, so the first Update delta is measured from here.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, Input.mousePosition, null, out prevRectCoord);

    }

    public void OnPointerUp(PointerEventData ped) {
        isDragging = false;
    }
}
