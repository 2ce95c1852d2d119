/*
 * Blends a local transform between two captured poses by Value, where 0 is the begin pose and 1
 * the end pose. Inspector buttons capture each pose from the object's current transform, and
 * Update and DataChanged reapply the blend.
 */
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector.AdvancedInspector()]
public partial class Prop_DrivenTransform : MonoBehaviour, IDataChanged
{
    public event GenericEventHandler OnDataChanged;

    [Inspect]
    [Group("Begin", Priority = 0, Expandable = false)]
    void SetBegin()
    {
        BeginScale = gameObject.transform.localScale;
        BeginPosition = gameObject.transform.localPosition;
        BeginRotation = gameObject.transform.localRotation;
    }

    [Inspect]
    [Group("End", Priority = 1, Expandable = false)]
    void SetEnd()
    {
        EndScale = gameObject.transform.localScale;
        EndPosition = gameObject.transform.localPosition;
        EndRotation = gameObject.transform.localRotation;
    }

    void Start()
    {
        // Every play session starts at the begin pose, whatever Value was saved.
        Value = 0.0f;
    }

    void Update()
    {
        UpdateTransform();
    }

    public void DataChanged()
    {
        UpdateTransform();
    }

    void UpdateTransform()
    {
        // Unity's Lerp clamps Value to 0..1, so values outside that range hold the nearest pose.
        gameObject.transform.localScale = Vector3.Lerp(BeginScale, EndScale, Value);
        gameObject.transform.localPosition = Vector3.Lerp(BeginPosition, EndPosition, Value);

        // At or past either end, the stored rotation is used exactly; Slerp handles only the blend
        // between.
        if (Value <= 0.0f)
        {
            gameObject.transform.localRotation = BeginRotation;
        }
        else if (Value >= 1.0f)
        {
            gameObject.transform.localRotation = EndRotation;
        }
        else
        {
            gameObject.transform.localRotation = Quaternion.Slerp(BeginRotation, EndRotation, Value);
        }
    }

    public float Value;

    public Vector3 BeginScale;

    public Vector3 BeginPosition;

    public Quaternion BeginRotation;

    public Vector3 EndScale;

    public Vector3 EndPosition;

    public Quaternion EndRotation;
}
