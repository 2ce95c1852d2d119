public class PassiveBuffInfo { }
