public class EventRouteItem { }
