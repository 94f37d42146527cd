using System.Windows.Forms;

namespace Telvino.Update.MessageAndLoggingServices.Messages;

public class Message
{
    /// <summary>
    /// Each dialog gets a fresh TopMost owner form so it appears above the host application's
    /// windows; the form is disposed when the dialog closes.
    /// </summary>
    public static void ShowError( string message, string? extra = null, string title = "Error" )
    {
        using var owner = new Form { TopMost = true };
        MessageBox.Show( owner: owner, CreateMessage( message, extra ), title, MessageBoxButtons.OK, MessageBoxIcon.Error );
    }

    public static void ShowExclamation( string message, string? extra = null, string title = "Exclamation" )
    {
        using var owner = new Form { TopMost = true };
        MessageBox.Show( owner: owner, CreateMessage( message, extra ), title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
    }

    public static void ShowMessage( string message, string title = "Information" )
    {
        using var owner = new Form { TopMost = true };
        MessageBox.Show( owner: owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information );
    }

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
