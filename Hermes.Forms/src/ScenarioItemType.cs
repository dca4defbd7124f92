/*
 * Kinds of scenario steps: an action, user options, user speech or bot speech.
 */
using System;
namespace Hermes.Forms
{
	public enum ScenarioItemType
	{
		Action,
		UserOptions,
		UserSpeech,
		BotSpeech
	}
}
