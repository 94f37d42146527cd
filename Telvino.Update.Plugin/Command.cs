using Autodesk.Revit.UI;
using System;
using Telvino.Update.MessageAndLoggingServices.Logging;

namespace Telvino.Update.Plugin
{
    /// <summary>
    /// What every button's command does around its own work: Esc in a pick cancels the command,
    /// any other failure is logged and handed to Revit with its message.
    /// </summary>
    internal static class Command
    {
        internal static Result Run(Action action, ref string message)
        {
            try
            {
                action();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
