using UnityEngine;
public class EnvironmentTheme : MonoBehaviour { }
