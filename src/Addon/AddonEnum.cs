/*
 * Enumerations for log targets, ServerError severity levels and OnSay chat results.
 */
using System.Resources;

namespace Addon
{
	public enum LogType
	{
		LogConsole,
		LogData
	}

	public enum ErrorType
	{
		ErrorNormal,
		ErrorCritical,
		ErrorException
	}

	public enum ChatType
	{
		ChatContinue,
		ChatNone,
		ChatGame,
		ChatAll
	}
}
