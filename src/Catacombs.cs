// SKELETON
public class Catacombs : Singleton<Catacombs> { }
