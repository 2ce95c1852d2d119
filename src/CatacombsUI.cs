// SKELETON
public class CatacombsUI : Singleton<CatacombsUI> { }
