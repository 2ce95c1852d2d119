// SKELETON
public class ProgressEventUI : UnityEngine.MonoBehaviour { }
