using System;
using System.Collections.Generic;
using Prime31;
using UnityEngine;

public partial class NotificationManager : Singleton<NotificationManager>
{
	private partial class NotificationConfiguration
	{
		public DateTime fireDate;
		public string bodyText;
	}

	/// <summary>Reminders waiting to be scheduled with the OS when the app goes to the background, by owner.</summary>
	private Dictionary<string, NotificationConfiguration> localNotificationConfigurations;

	/// <summary>Request codes of the notifications handed to the OS, cancelled when the app returns.</summary>
	private List<int> localNotificationsInFlight;

	private bool Paused { get; set; }
	
	public NotificationManager()
	{
		this.localNotificationConfigurations = new Dictionary<string, NotificationConfiguration>();
		this.localNotificationsInFlight = new List<int>();
	}
	
	void Start()
	{
		this.Paused = false;
	}
	
	void OnApplicationPause(bool p)
	{
		this.Paused = p;
		
		if(this.Paused)
		{
			foreach(string owner in this.localNotificationConfigurations.Keys)
			{
				// The daily-login reminder is skipped when it is due in under 600 seconds (10
				// minutes); other owners are always scheduled.
				if (owner == Singleton<DailyLogin>.Instance.notificationOwner)
				{
					TimeSpan timeDifference = this.localNotificationConfigurations[owner].fireDate.Subtract(DateTime.Now);
	                var totalSeconds = timeDifference.TotalSeconds;
					if (totalSeconds < 600)
					{
						continue;
					}
				}
				// Once the app is paused, local notifications are required so they are generated here, based on the configurations pre-stored
				TimeSpan timeLeft = this.localNotificationConfigurations[owner].fireDate.Subtract(DateTime.Now);
				AndroidNotificationConfiguration notification = new AndroidNotificationConfiguration((long)timeLeft.TotalSeconds, "BattleHand", this.localNotificationConfigurations[owner].bodyText, this.localNotificationConfigurations[owner].bodyText);
				// A given owner string gives the same hash for the rest of the run, so a reminder
				// replaces its own earlier one instead of stacking.
				notification.requestCode = owner.GetHashCode();
				this.localNotificationsInFlight.Add(notification.requestCode);
				EtceteraAndroid.cancelNotification(notification.requestCode);
				EtceteraAndroid.scheduleNotification(notification);
			}
			
			// Configurations are consumed on pause, so owners must add them again to be reminded
			// on the next pause.
			this.localNotificationConfigurations.Clear();
		}
		else
		{
			foreach(int notification in this.localNotificationsInFlight)
			{
				// If we got back from background, cancel the pushed notifications
				EtceteraAndroid.cancelNotification(notification);
			}
			
			this.localNotificationsInFlight.Clear();
		}
	}
	
	public void AddLocalNotification(string owner, string body, DateTime fire_date)
	{
		var config = new NotificationConfiguration();
		config.fireDate = fire_date;
		config.bodyText = body;
		// One reminder per owner; a later call replaces the earlier one.
		this.localNotificationConfigurations[owner] = config;
	}
	
	public void RemoveLocalNotification(string owner)
	{
		if(this.localNotificationConfigurations.ContainsKey(owner))
		{
			this.localNotificationConfigurations.Remove(owner);
		}		
	}
	
}
