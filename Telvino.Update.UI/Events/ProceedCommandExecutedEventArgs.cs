/*
 * Event data that carries a distance value, set once in the constructor and readable by anyone.
 */
using System;

namespace Telvino.Update.UI.Events
{
    public class ProceedCommandExecutedEventArgs : EventArgs
    {
        public ProceedCommandExecutedEventArgs(double distance)
        {
            Distance = distance;
        }

        public double Distance { get; private set; }
    }
}
