public class HealthComponent { }
