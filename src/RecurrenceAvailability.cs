// SKELETON
public class RecurrenceAvailability : UnityEngine.MonoBehaviour { }
