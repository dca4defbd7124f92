/*
 * Logs a named event with optional string parameters.
 */
using System.Collections.Generic;

namespace Hermes.Forms
{
	public interface IUserEngagementTracker
	{
		void LogEvent(string eventName, Dictionary<string, string> parameters = null);
	}
}
