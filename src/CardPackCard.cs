using UnityEngine;
using UnityEngine.Assertions;
using AdvancedInspector;

/// <summary>
/// Has no behaviour of its own; the attribute only changes how the inspector draws it.
/// </summary>
[AdvancedInspector(InspectDefaultItems = true)]
public class CardPackCard : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
