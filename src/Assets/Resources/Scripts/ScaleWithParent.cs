using UnityEngine;

/*Class that updates the offset of a child element to fit its content to the parent element. 
This is used in UI where the image has the aspect ratio as the slider area. With fixed width, the UI image smaller then 
the image area. This script just updates the bounding box of the image to its aspect ratio be equal to the slider area.*/
public class ScaleWithParent : MonoBehaviour {
    private RectTransform rt;
    private RectTransform parentRt;
    public Vector2 center = new Vector2(0.5f, 0.5f);
    public Vector2 scale = new Vector2(1, 1);
    // Start is called before the first frame update
    void Start() {
        rt = GetComponent<RectTransform>();
        parentRt = transform.parent.GetComponent<RectTransform>();
        
        if(rt == null || parentRt == null) {
            Debug.LogError("ScaleWithParent object and parent should have RectTransform component.");
        }
    }

    // Update is called once per frame
    void Update() {
        // Recomputed every frame so the child follows parent resizes.
        Vector2 parentSize = parentRt.offsetMax - parentRt.offsetMin;
        
        // center and scale are fractions of the parent size. For a parent 200 px wide, center 0.5
        // and scale 1 give x offsets 0 and 200; scale 0.5 gives 50 and 150.
        rt.offsetMin = new Vector2((center.x - scale.x * 0.5f) * parentSize.x, (center.y - scale.y * 0.5f) * parentSize.y);
        rt.offsetMax = new Vector2((center.x + scale.x * 0.5f) * parentSize.x, (center.y + scale.y * 0.5f) * parentSize.y);
        
    }
}
