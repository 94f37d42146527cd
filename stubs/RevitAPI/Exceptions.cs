// Stand-in for the Revit API (the host program): the exceptions the host throws into add-in code.
using System;

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    /// <summary>Thrown when the user cancels an interactive operation (Esc during a pick).</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message = "The user aborted the pick operation.") : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    public class FileArgumentException : ArgumentException
    {
        public FileArgumentException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException()
            : base("Attempt to modify the model outside of transaction.") { }
    }
}
