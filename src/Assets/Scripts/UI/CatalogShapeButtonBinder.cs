using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Binds one catalog card button to the exact scene/template stored in the
/// canonical shape catalog. This bypasses generic shape lookup ambiguity for
/// surface families that also exist as elementary bodies.
/// </summary>
[RequireComponent(typeof(Button))]
public class CatalogShapeButtonBinder : MonoBehaviour
{
    public UIManager uiManager;
    public Shape4D.Shape4DType shape;

    private Button button;
    private bool bound;

    private void OnEnable()
    {
        EnsureBound();
    }

    private void OnDisable()
    {
        if (!bound || button == null)
        {
            return;
        }

        button.onClick.RemoveListener(LoadShape);
        bound = false;
    }

    private void EnsureBound()
    {
        if (button == null)
        {
            button = GetComponent<Button>();
        }
        if (uiManager == null)
        {
            uiManager = FindFirstObjectByType<UIManager>(FindObjectsInactive.Include);
        }

        button.onClick.RemoveListener(LoadShape);
        button.onClick.AddListener(LoadShape);
        bound = true;
    }

    public void LoadShape()
    {
        if (uiManager == null)
        {
            uiManager = FindFirstObjectByType<UIManager>(FindObjectsInactive.Include);
        }

        if (uiManager != null)
        {
            uiManager.LoadShapeFromCatalog(shape);
        }
        else
        {
            Debug.LogWarning($"CatalogShapeButtonBinder: no UIManager found for {shape}.");
        }
    }
}
