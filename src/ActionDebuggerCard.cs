using UnityEngine;
public class ActionDebuggerCard : MonoBehaviour { }
