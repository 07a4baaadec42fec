using System;

namespace ManagedSinks
{
	/// <summary>
	/// Counts the messages of one day; the count starts again when a message of a later day is counted.
	/// </summary>
	public class MessageCounter
	{
		private DateTime day;
		private int count = 0;

		public MessageCounter(DateTime day)
		{
			this.day = day.Date;
		}

		public int GetCount()
		{
			return count;
		}

		public void Increment(DateTime today)
		{
			if (today.Date != day)
			{
				day = today.Date;
				count = 0;
			}
			count++;
		}
	}
}
