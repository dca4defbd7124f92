/*
 * Declares one operation, which creates a notification.
 */
using System;namespace Hermes.Forms
{
	public interface IDebugService
	{
		void CreateNotification();
	}
}
