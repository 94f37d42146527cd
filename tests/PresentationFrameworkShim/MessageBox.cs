// Test-only stand-in for WPF's MessageBox (see the .csproj): reaching it fails the test.
using System;

namespace System.Windows
{
    public enum MessageBoxResult { None = 0 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            throw new InvalidOperationException("A WPF message box was to be shown: " + messageBoxText);
        }
    }
}
