public class Prop { }
