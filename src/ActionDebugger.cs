using UnityEngine;
public class ActionDebugger : MonoBehaviour { }
