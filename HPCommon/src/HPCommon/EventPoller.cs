using System;
using System.Timers;

namespace HPCommon
{
	/// <summary>
	/// This class is used to periodically (every 500 ms) check if a configuration
	/// change event has been delayed. A change event is only fired if a certain
	/// amount of time has passed since the last event.
	/// </summary>
	internal class EventPoller
	{
		private static readonly TimeSpan quiesceTime = TimeSpan.FromMilliseconds(QUIESCE_TIME_MS);
		private static DateTime lastEvent = DateTime.MinValue;
		private static readonly object syncObject = new Object();
		private static bool doFire = false;

		private static System.Timers.Timer eventPollTimer = null;

		private static readonly HpAppLog log = new HpAppLog("EventPoller");
		private const int QUIESCE_TIME_MS = 500;

		public static void Start()
		{
			// Calling Start again after the timer exists does nothing.
			if (eventPollTimer == null)
			{
				eventPollTimer = new System.Timers.Timer();
				eventPollTimer.Interval = QUIESCE_TIME_MS;
				eventPollTimer.Elapsed += new ElapsedEventHandler(eventPollTimer_Elapsed);
				eventPollTimer.AutoReset = true;
				eventPollTimer.Start();
			}
		}

		private static void eventPollTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			lock (syncObject)
			{
				if (doFire)
				{
					log.Debug("pollEventTrigger firing event");
					// Re-entering FireChangeEvent under the same lock works because Monitor locks
					// are reentrant; a delayed notice is sent here at most 500 ms after it becomes
					// due.
					FireChangeEvent();
				}
			}
		}

		public static void FireChangeEvent()
		{
			lock (syncObject)
			{
				DateTime time = DateTime.Now;
				// Strictly greater: a notice exactly 500 ms after the last one is still delayed.
				// lastEvent starts at MinValue, so the first notice always fires.
				if(time > lastEvent + quiesceTime)
				{
					log.Debug("FireChangeEvent");
					ConfigChangeSource.FireEvent("IniFileWatcher");
					lastEvent = time;
					doFire = false;
				}
				else
				{
					log.Debug("Delaying event");
					// Several early notices collapse into one pending notice.
					doFire = true;
				}
			}
		}
	}
}
