using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Wires the attached Button's click to send "Quit" to the dungeon flow state machine.
/// </summary>
public class QuitButton : MonoBehaviour {
    private void Start() {
        GetComponent<Button>().onClick.AddListener(() => Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Quit"));
    }
}
