public class AIAction { }
