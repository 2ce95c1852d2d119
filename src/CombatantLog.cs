using UnityEngine;
public class CombatantLog : MonoBehaviour { }
