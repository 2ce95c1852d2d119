using UnityEngine;
public class CombatantUI : MonoBehaviour { }
