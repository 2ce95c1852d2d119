// SKELETON
public class DungeonsUI : UnityEngine.MonoBehaviour { }
