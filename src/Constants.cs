namespace SolreTor;

/// <summary>The broadcast actions, extra and package name UpdateTextReceiver relays.</summary>
public static class Constants
{
    public const string AppointmentOnBoardingName = "com.solretor.onboarding";
    public const string TextViewValueName = "com.solretor.onboarding.UPDATE_TEXT";
    public const string EventInfoName = "event_info";
    public const string UpdateUINotificationValueName = "com.solretor.onboarding.UPDATE_UI";
}
