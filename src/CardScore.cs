public class CardScore { }
