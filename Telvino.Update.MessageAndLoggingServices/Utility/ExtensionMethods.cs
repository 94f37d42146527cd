/*
 * Builds a location string from the top frame of an exception's stack trace, such as
 * "Ns.Type:Run() at line(42), column(7)". Line and column are 0 when no symbol file is available.
 * An exception that was never thrown has no frames, giving ":() at line(), column()".
 */
using System;
using System.Diagnostics;

namespace Telvino.Update.MessageAndLoggingServices.Utility;

public static class ExtensionMethods
{
	/// <summary>
	/// https://stackoverflow.com/a/17033692
	/// </summary>
	/// <param name="exception"></param>
	/// <returns></returns>
	public static string GetExceptionInfo( this Exception exception )
	{
		// Passing true requests file, line and column data. Frame 0 is the method where the
		// exception was thrown.
		var  trace    = new StackTrace( exception, true );
		var  method   = trace?.GetFrame( 0 )?.GetMethod()?.ReflectedType?.FullName;
		var  function = trace?.GetFrame( 0 )?.GetMethod()?.Name;
		var  line     = trace?.GetFrame( 0 )?.GetFileLineNumber().ToString();
		var  colunm   = trace?.GetFrame( 0 )?.GetFileColumnNumber().ToString();
		return $"{method}:{function}() at line({line}), column({colunm})";
	}
}
