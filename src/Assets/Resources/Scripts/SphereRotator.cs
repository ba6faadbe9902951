using UnityEngine;

/*Class attached to Sphere game object in C. This allows users to manipulate the orientation of such object.*/
public class SphereRotator : MonoBehaviour {
    public TinyPlanetManager manager;
    /*Mouse position object to get displacement if user's dragging.
     Notice the y axis is in range from 0 to screen height, not from 0 to 1!*/
    private bool hasGrabbedPoint = false;
    private Vector3 grabbedPoint;
    public float rotY = 0;
    public float rotX = -89.9f; // Anything between -90 and 90 to update the world rotation axes (vertical axis becomes rot x axis)

    // Update is called once per frame
    void Update() {
        // Rotation is only active in mode 1; releasing the button or leaving the mode ends the
        // drag.
        if (manager.GetMode() == 1 && Input.GetMouseButton(0)) {
            if (!hasGrabbedPoint) {
                hasGrabbedPoint = true;
                // The first frame of a press only records the mouse, so the sphere does not jump.
                grabbedPoint = Input.mousePosition;
            } else {
                // Each pixel of mouse movement turns the sphere by one degree.
                rotY += grabbedPoint.x - Input.mousePosition.x;
                rotX += grabbedPoint.y - Input.mousePosition.y;
                // Keeps the pitch just short of ±90 so the view never tips over the pole.
                rotX = Mathf.Clamp(rotX, -89.9f, 89.9f);
                grabbedPoint = Input.mousePosition;
                
                /* Display y rotation first then x rotation, otherwise it would cause unwanted horizontal rotation effects*/
                transform.localRotation = Quaternion.Euler(-rotX, 0, 0) * Quaternion.Euler(0, rotY, 0);
                manager.OnChangeOrientation();
            }            
        } else {
            hasGrabbedPoint = false;
        }
    }
}
