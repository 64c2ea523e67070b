using System;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>
	/// Reports a failed assertion on standard error. It never throws and never stops the process:
	/// the asserting code goes on as written.
	/// </summary>
	internal static class SCAssert
	{
		public static void Assert(bool condition, string message)
		{
			Assert(condition, message, null);
		}

		public static void Assert(bool condition, Exception ex)
		{
			Assert(condition, null, ex);
		}

		public static void Assert(bool condition, string message, Exception ex)
		{
			if (condition)
				return;
			Console.Error.WriteLine("Assertion failed: " + message + (ex is null ? string.Empty : " " + ex.GetType().Name + ": " + ex.Message));
		}
	}
}
