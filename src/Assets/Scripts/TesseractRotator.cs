/*
 * Spins the controller's shape continuously in one fixed plane, scaling autoRotateSpeed by the
 * controller's own rotationSpeed and the frame time. The controller falls back to one on the same
 * GameObject.
 */
using UnityEngine;

public class TesseractRotator : MonoBehaviour
{
    public Rotatable4DController controller;
    public GeometryManager geometryManager;
    public bool autoRotate = true;
    public Vector2Int autoRotatePlane = new Vector2Int(1, 3);
    public float autoRotateSpeed = 1f;

    private void Awake()
    {
        if (controller == null)
        {
            controller = GetComponent<Rotatable4DController>();
        }
    }

    private void Update()
    {
        if (!autoRotate || controller == null || autoRotateSpeed <= 0f)
        {
            return;
        }

        controller.ApplyRotation(autoRotatePlane, autoRotateSpeed * controller.rotationSpeed * Time.deltaTime);
    }
}
