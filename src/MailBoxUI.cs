// SKELETON
public class MailBoxUI : Singleton<MailBoxUI> { }
