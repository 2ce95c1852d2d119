// SKELETON
public class PlayerProfileUI : Singleton<PlayerProfileUI> { }
