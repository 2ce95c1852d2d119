public class CardSpeedEntry { }
