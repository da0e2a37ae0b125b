/*
 * Carries an integer disconnect cause as event data for handlers.
 */
using System;

namespace ACDService
{
    public class DisconnectEventArgs : EventArgs
    {
        public int Cause { get; set; }
        /// <summary>
        /// Stores the cause as given, unchecked.
        /// </summary>
        public DisconnectEventArgs(int cause)
        {
            Cause = cause;
        }
    }
}
