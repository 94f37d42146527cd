/*
 * Event data that carries an optional name while family loading progresses.
 */
using System;

namespace Telvino.Update.UI.Events;

public class FamilyLoadingProgressChangedEventArgs : EventArgs
{
    public string? Name { get; set; }
}
