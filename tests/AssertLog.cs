using System;
using System.IO;

/// <summary>What SCAssert reported on standard error while an action ran.</summary>
static class AssertLog
{
	public static string Capture(Action action)
	{
		TextWriter original = Console.Error;
		StringWriter errors = new();
		Console.SetError(errors);
		try
		{
			action();
		}
		finally
		{
			Console.SetError(original);
		}
		return errors.ToString();
	}
}
