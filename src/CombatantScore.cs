public class CombatantScore { }
