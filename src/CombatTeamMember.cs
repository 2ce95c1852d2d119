public class CombatTeamMember { }
