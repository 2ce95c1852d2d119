// SKELETON
public class ProgressEvents : Singleton<ProgressEvents> { }
