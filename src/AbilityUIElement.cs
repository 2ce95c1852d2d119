// SKELETON
public class AbilityUIElement : UnityEngine.MonoBehaviour { }
