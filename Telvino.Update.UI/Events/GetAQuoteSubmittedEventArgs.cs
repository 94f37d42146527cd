/*
 * Carries the result of a quote submission: a success flag and an optional contact object, both
 * fixed when the object is built and read-only afterwards.
 */
using System;

namespace Telvino.Update.UI.Events
{
    public class GetAQuoteSubmittedEventArgs : EventArgs
    {
        private readonly object _contact;
        private readonly bool _isSuccessful;

        /// <summary>
        /// Because the constructor is internal, only this assembly can create these args. The
        /// contact is null when it is left out.
        /// </summary>
        internal GetAQuoteSubmittedEventArgs(bool isSuccessful, object contact = null)
        {
            _contact = contact;
            _isSuccessful = isSuccessful;
        }

        public object Contact
        {
            get
            {
                return _contact;
            }
        }

        public bool IsSuccessful
        {
            get
            {
                return _isSuccessful;
            }
        }
    }
}
