using System.Windows.Forms;

namespace Telvino.Update.MessageAndLoggingServices.Messages;

public class Message
{
    /// <summary>
    /// Each dialog gets a fresh TopMost owner form so it appears above the host application's
    /// windows.
    /// </summary>
    public static void ShowError( string message, string? extra = null, string title = "Error" )
        => MessageBox.Show( owner: new Form { TopMost = true }, CreateMessage( message, extra ), title, MessageBoxButtons.OK, MessageBoxIcon.Error );

    public static void ShowExclamation( string message, string? extra = null, string title = "Exclamation" )
        => MessageBox.Show( owner: new Form { TopMost = true }, CreateMessage( message, extra ), title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation );

    public static void ShowMessage( string message, string title = "Information" )
        => MessageBox.Show( owner: new Form { TopMost = true }, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information );

    /// <summary>
    /// With extra "retry later", "Save failed..." becomes "Save failed. retry later."; a null or
    /// blank extra returns message unchanged.
    /// </summary>
    private static string CreateMessage( string message, string? extra )
        // TrimEnd(".") - avoid "..", remove it if caller-code has dot at the end
    {
        return string.IsNullOrWhiteSpace( extra ) ? message : message.TrimEnd( '.' ) + ". " + extra + ".";
    }
}
